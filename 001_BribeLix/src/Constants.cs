/*
 * Holds fixed sign-in settings; later fields are built from earlier ones.
 */
namespace BribeLix
{
    public static class Constants
    {
        // Azure AD B2C Coordinates
        public static readonly string TenantName = "<TENANT_NAME>";
        /// <summary>
        /// Static initializers run in text order, so TenantName must stay above; otherwise it is
        /// still null here and TenantId becomes just the suffix.
        /// </summary>
        public static readonly string TenantId = TenantName + ".tenant.example";
        public static readonly string ClientId = "<CLIENT_ID>";
        public static readonly string SignInPolicy = "b2c_1_BookADesk";
        public static readonly string IosKeychainSecurityGroups = "com.example.BribeLix";
        public static readonly string[] Scopes = { "User.Read" };
        public static readonly string AuthorityBase = $"https://login.microsoftonline.com/tfp/{TenantId}/";
        /// <summary>
        /// Same string as AuthorityBase.
        /// </summary>
        public static readonly string AuthoritySignIn = AuthorityBase;
    }
}
