namespace CbFlt
{
    /// <summary>
    /// The CallbackFilter object is so you may define callback filters - filters which intercept file access requests.
    /// </summary>
    public partial class CallbackFilter
    {
      
    }
}
