using Resto.Front.Api.Data.Security;
using Resto.Front.Api.FenleTia.Properties;

namespace Resto.Front.Api.FenleTia.Helpers
{
    /// <summary>
    /// Credentials for editing and paying orders: for the given pin, else for the default_pin setting.
    /// </summary>
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(string pin = null)
        {
            return PluginContext.Operations.AuthenticateByPin(pin ?? Settings.Default.default_pin);
        }
    }
}
