/*
 * Pairs an attachment's name with its hash. The constructor sets both, and both stay settable
 * afterwards.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    public class MailMetadataAttachmentBrief
    {
        public MailMetadataAttachmentBrief(string name, string hash)
        {
            Name = name;
            Hash = hash;
        }



        public string Name { get; set; }



        public string Hash { get; set; }
    }
}
