/*
 * Builds MSOLAP connection strings for an Analysis Services source from the parameters of a Qvx
 * connection. The connection-based overload reads the userid, password, host and
 * authenticationType entries from MParameters and resolves the authentication type. It then
 * delegates to the string-based overload, which picks one format per enum value.
 * AddCatalogNameToConnectionString appends a catalog to a finished string, and
 * HidePasswordConnectionString makes a copy whose password is replaced for logging.
 */
using System.Linq;
using QlikView.Qvx.QvxLibrary;

namespace SSASConnector
{
    class CubeHelper
    {
        /// <summary>
        /// Each value selects one format in the string-based ConnectionString; a value with no case
        /// there yields an empty string.
        /// </summary>
        public enum AuthenticationType {
            AZURE_TOKEN,
            AZURE_USER_PASSWORD,
            AZURE_INTEGRATED_SECURITY,
            AZURE_INTERACTIVE,
            WINDOWS_USER_PASSWORD,
            WINDOWS_INTEGRATED_SECURITY
        }
        /// <summary>
        /// Returns an empty string when MParameters is null. A missing userid, password or host
        /// entry leaves that variable null, and string.Format renders null as empty text.
        /// </summary>
        public static string ConnectionString(QvxConnection connection) {
            string cs = string.Empty;
            if (connection.MParameters != null) {
                connection.MParameters.TryGetValue("userid", out var username);
                connection.MParameters.TryGetValue("password", out var password);
                connection.MParameters.TryGetValue("host", out var host);
                // Get authentication type
                AuthenticationType authType = AuthenticationType.WINDOWS_USER_PASSWORD;
                if (connection.MParameters.TryGetValue("authenticationType", out var authenticationType)) {
                    // TryParse ignores case, so "azure_token" matches AZURE_TOKEN. IsDefined is
                    // also needed because TryParse accepts numeric text such as "42", which names
                    // no member.
                    if (System.Enum.TryParse(authenticationType, true, out authType) && System.Enum.IsDefined(typeof(AuthenticationType), authType)) {
                        QlikHelper.QlikLog("Got authentication type: " + authType);
                    } else {
                        // A failed TryParse sets authType to default(AuthenticationType), which is
                        // AZURE_TOKEN as the first member, so the fallback has to be assigned
                        // again here.
                        authType = AuthenticationType.WINDOWS_USER_PASSWORD;
                        QlikHelper.QlikLog("Invalid authentication type found defaulting to: " + authType);
                    }
                } else {
                    QlikHelper.QlikLog("No authentication type found defaulting to: " + authType);
                }
                cs = ConnectionString(host, username, password, authType);
            }
            return cs;
        }

        /// Takes a connection string without an initial catalog
        public static string AddCatalogNameToConnectionString(string connectionString, string catalogName) {
            // Expects the input to end with a semicolon, as every format from ConnectionString
            // does. For "...;Timeout=5000;" and catalog "Sales" the result is "...;Timeout=5000;
            // initial catalog=Sales;".
            return connectionString + " initial catalog=" + catalogName + ";";
        }

        /// <summary>
        /// Every format starts with Provider=MSOLAP and Data Source=host and ends with Timeout, so
        /// the default gives "Timeout=5000;". Values are inserted exactly as passed.
        /// </summary>
        public static string ConnectionString(string host, string username, string password, AuthenticationType authenticationType, int connectionTimeOut = 5000) {
            string cs = string.Empty;
            switch (authenticationType) {
                case AuthenticationType.WINDOWS_USER_PASSWORD:
                    cs = string.Format("Provider=MSOLAP;Data Source={0};User id={1};Password={2};Timeout={3};", host, username, password, connectionTimeOut);
                    break;
                case AuthenticationType.WINDOWS_INTEGRATED_SECURITY:
                    cs = string.Format("Provider=MSOLAP;Data Source={0};Integrated Security=SSPI;Persist Security Info=True;Timeout={1};", host, connectionTimeOut);
                    break;
                case AuthenticationType.AZURE_INTEGRATED_SECURITY:
                    cs = string.Format("Provider=MSOLAP;Data Source={0};Integrated Security=SSPI;Persist Security Info=True;Timeout={1};", host, connectionTimeOut);
                    break;
                case AuthenticationType.AZURE_USER_PASSWORD:
                    cs = string.Format("Provider=MSOLAP;Data Source={0};User id={1};Password={2};Persist Security Info=True; Impersonation Level=Impersonate;Timeout={3};", host, username, password, connectionTimeOut);
                    break;
                case AuthenticationType.AZURE_TOKEN:
                    // Token authentication passes the token in the Password property with an empty
                    // User id.
                    cs = string.Format("Provider=MSOLAP;Data Source={0};User id=;Password={1};Persist Security Info=True; Impersonation Level=Impersonate;Timeout={2};", host, password, connectionTimeOut);
                    break;
                case AuthenticationType.AZURE_INTERACTIVE:
                    // Interactive mode carries no credentials, only host and timeout.
                    cs = string.Format("Provider=MSOLAP;Data Source={0};Timeout={1};", host, connectionTimeOut);
                    break;
                default:
                    break;
            }
            return cs;
        }

        /// <summary>
        /// Drops every "Password=" segment and always appends "Password=hidden", even if none was
        /// present. For example, "A=1;Password=x;" splits into "A=1", "Password=x" and "". Removing
        /// the password and appending gives "A=1;;Password=hidden".
        /// </summary>
        public static string HidePasswordConnectionString(string connectionString) {
            var splitConnectionString = connectionString.Split(';').ToList();   
            splitConnectionString.RemoveAll(element => element.StartsWith("Password="));
            splitConnectionString.Add("Password=hidden");
            return string.Join(";", splitConnectionString);
        }
    }
}
