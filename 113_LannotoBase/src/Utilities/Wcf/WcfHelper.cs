namespace Lannoto.Base.Utilities.Wcf
{
    public static class WcfHelper
    {
        /// <summary>
        /// The most objects one WCF message may carry. Clients set it on each operation of their
        /// channel factory; it matches the MaxItemsInObjectGraph that the product's services
        /// declare, so a reply a service may send is one its clients may read.
        /// </summary>
        public static int GetMaxItemsInObjectGraph()
        {
            return 656360;
        }
    }
}
