/*
 * Window size and state settings. The property names are lowercase, and by default they serialize
 * under those same names.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class WindowBrief
    {
        #region Public Properties
        [DataMember]
        public bool cmc { get; set; }

        [DataMember]
        public string width { get; set; }

        [DataMember]
        public string height { get; set; }

        [DataMember]
        public bool maximised { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// The defaults give a maximised 1280 by 700 window with cmc off. The sizes are strings, so
        /// any parsing falls to the reader.
        /// </summary>
        public WindowBrief()
        {
            cmc = false;
            width = "1280";
            height = "700";
            maximised = true;
        }
        #endregion


    }
}
