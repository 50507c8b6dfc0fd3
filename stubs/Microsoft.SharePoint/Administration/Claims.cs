// Stand-in for SharePoint's claims helpers (Microsoft.SharePoint.Administration.Claims, called members only)
// and a placeholder for the Health namespace; not Microsoft's code.
using System.Text.RegularExpressions;

namespace Microsoft.SharePoint.Administration.Claims
{
    public class SPClaim
    {
        internal SPClaim(string value) { Value = value; }
        public string Value { get; }
    }

    public class SPClaimProviderManager
    {
        // Encoded claims look like "i:0#.w|domain\user": prefix i/c, ':', type and issuer marks, '|', value.
        static readonly Regex Encoded = new Regex(@"^[ic]:0[^|]{1,3}\|(.+)$");

        public static SPClaimProviderManager Local { get; } = new SPClaimProviderManager();
        public static bool IsEncodedClaim(string value) => value != null && Encoded.IsMatch(value);

        public SPClaim DecodeClaim(string encodedClaim)
        {
            var m = Encoded.Match(encodedClaim ?? "");
            if (!m.Success) throw new System.ArgumentException("Not an encoded claim.", nameof(encodedClaim));
            return new SPClaim(m.Groups[1].Value);
        }
    }
}

namespace Microsoft.SharePoint.Administration.Health
{
    /// <summary>Placeholder: the product imports this namespace but uses none of its types.</summary>
    public abstract class SPHealthAnalysisRule { }
}
