/*
 * Copies the four Spotify values from its own AppConfig instance into text boxes. On Save it
 * copies the boxes back and writes the file before closing with true; Cancel closes with false
 * without writing.
 */
using System.Windows;

namespace SpotifyDiscordRPC
{
    /// <summary>
    /// Edits the four Spotify values; MainWindow reloads its settings when this closes with true.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Save writes every property of this instance, so IsRpcEnabled is written back as it was
        /// read when the window opened.
        /// </summary>
        private readonly AppConfig _config = AppConfig.Load();

        public SettingsWindow()
        {
            InitializeComponent();
            clientIdBox.Text = _config.SpotifyClientId;
            clientSecretBox.Text = _config.SpotifyClientSecret;
            accessTokenBox.Text = _config.SpotifyAccessToken;
            refreshTokenBox.Text = _config.SpotifyRefreshToken;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            _config.SpotifyClientId = clientIdBox.Text;
            _config.SpotifyClientSecret = clientSecretBox.Text;
            _config.SpotifyAccessToken = accessTokenBox.Text;
            _config.SpotifyRefreshToken = refreshTokenBox.Text;
            _config.Save();
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
