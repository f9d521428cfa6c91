namespace Lannoto.Contracts.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;

  /// <summary>
  ///   Class to hold aaData object for JQuery data table used in the CMCSite
  /// </summary>
  [DataContract]
  public class DataTableResponse
  {
    /// <summary>
    /// Member names follow the jQuery DataTables legacy response fields, so they must not be
    /// renamed. The defaults give an empty page with echo "1".
    /// </summary>
    public DataTableResponse()
    {
      this.iTotalDisplayRecords = 0;
      this.iTotalRecords = 0;
      this.sEcho = "1";
      this.aaData = new List<string[]>();
    }

    [DataMember]
    public int iTotalRecords { get; set; }

    [DataMember]
    public int iTotalDisplayRecords { get; set; }

    /// <summary>
    /// The sender echoes the request's sEcho value back here.
    /// </summary>
    [DataMember]
    public string sEcho { get; set; }

    [DataMember]
    public List<string[]> aaData { get; set; }
  }
}
