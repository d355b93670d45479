using System.Windows;

namespace CustomTFTPUninstaller
{
    public partial class App : Application
    {
        /// <summary>
        /// The name under which the older install registers its service and its binary uninstaller;
        /// ProcessWindow shows it in the question and the progress text.
        /// </summary>
        public string TFTPDisplayName
        {
            get { return "ValteMex TFTP Server"; }
        }
    }
}
