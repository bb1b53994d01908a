/*
 * Stores the first command-line argument in a shared static field before standard WPF startup
 * continues.
 */
using System.Windows;

namespace Intel_ME_Critical_FW_Update
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays empty when launched without arguments; any arguments after the first are ignored.
        /// </summary>
        internal static string Args = "";

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args != null && e.Args.Length != 0)
            {
                Args = e.Args[0];
            }
            base.OnStartup(e);
        }
    }
}
