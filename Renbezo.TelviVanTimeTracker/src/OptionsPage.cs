using System.ComponentModel;
using Microsoft.VisualStudio.Shell;

namespace Renbezo.TelviVanTimeTracker
{
    /// <summary>
    /// The Telvivan / Login details page of the VS options; Visual Studio stores its values.
    /// </summary>
    public class OptionsPage : DialogPage
    {
        [Category("Login details")]
        [DisplayName("Username")]
        [Description("Your Telvivan user name.")]
        public string Username { get; set; }

        [Category("Login details")]
        [DisplayName("Password")]
        [Description("Your Telvivan password.")]
        [PasswordPropertyText(true)]
        public string Password { get; set; }

        [Category("Time segments")]
        [DisplayName("Suppress annotation")]
        [Description("Upload each stopped time segment without asking for an annotation.")]
        public bool SuppressAnnotation { get; set; }
    }
}
