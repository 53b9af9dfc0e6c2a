namespace BillingCodes
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// The billing codes of the signed-in user, loaded from the server on demand; the desktop
    /// program hands it in.
    /// </summary>
    public interface IBillingCodesCache
    {
        Task<IEnumerable<BillingCode>> GetRoots();

        Task<IEnumerable<BillingCode>> GetChildren(BillingCode parent);

        /// <summary>
        /// False when the server no longer accepts the code.
        /// </summary>
        Task<bool> SelectCode(BillingCode billingCode);

        /// <summary>
        /// Forgets the cached codes, so the next call loads them again.
        /// </summary>
        void Drop();
    }

    public class BillingCode
    {
        public long Id { get; set; }

        public string Code { get; set; }

        public bool HasChildren { get; set; }
    }
}
