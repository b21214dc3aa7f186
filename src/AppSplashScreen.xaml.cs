using System.Threading.Tasks;
using System.Windows;

namespace SpotifyDiscordRPC
{
    public partial class AppSplashScreen : Window
    {
        public AppSplashScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loads the settings on a worker thread, so a file that can't be read ends the start in
        /// App's error message before the main window is built.
        /// </summary>
        public async Task InitializeAppAsync()
        {
            statusText.Text = "Загрузка настроек...";
            await Task.Run(() => AppConfig.Load());
            statusText.Text = "Открытие главного окна...";
        }
    }
}
