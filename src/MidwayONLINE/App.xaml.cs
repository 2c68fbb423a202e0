/*
 * Declares the WPF application class, which adds no startup logic.
 */
using System.Windows;

namespace MidwayONLINE
{
    public partial class App : Application
    {
        /// <summary>
        /// Empty constructor; only the base Application constructor does any work.
        /// </summary>
        public App()
        {
        }
    }
}
