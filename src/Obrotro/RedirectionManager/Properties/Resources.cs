using System;
using System.Globalization;
using System.Resources;

namespace Obrotro.RedirectionManager.Properties
{
    /// <summary>
    /// Strongly typed access to the strings of Resources.resx, in the current UI culture.
    /// </summary>
    internal static class Resources
    {
        static readonly ResourceManager resourceManager =
            new ResourceManager("Obrotro.RedirectionManager.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// {0} device name, {1} error code.
        /// </summary>
        internal static string UsbAttachFailure
        {
            get { return resourceManager.GetString("UsbAttachFailure", CultureInfo.CurrentUICulture); }
        }

        /// <summary>
        /// {0} device name, {1} error code.
        /// </summary>
        internal static string UsbReleaseFailure
        {
            get { return resourceManager.GetString("UsbReleaseFailure", CultureInfo.CurrentUICulture); }
        }

        internal static string UsbErrorCaption
        {
            get { return resourceManager.GetString("UsbErrorCaption", CultureInfo.CurrentUICulture); }
        }
    }
}
