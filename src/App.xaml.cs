/*
 * Starts the game by capping the default animation frame rate at 30 and by creating and showing
 * the main window, which is kept in a static property for other screens.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace Collapse
{
    public partial class App
    {
        public static MainWindow GameWindow { get; private set; }

        public App()
        {
            Timeline.DesiredFrameRateProperty.OverrideMetadata(
                typeof (Timeline), new FrameworkPropertyMetadata {DefaultValue = 30});
        }

        private void App_OnStartup(object sender, StartupEventArgs e)
        {
            GameWindow = new MainWindow();
            Application.Current.MainWindow = GameWindow;
            GameWindow.Show();
        }
    }
}
