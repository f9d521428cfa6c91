/*
 * Plain data holder for an error's code, title, description and URL.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class ErrorDetails
    {        
        public string ErrorCode { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
    }
}
