/*
 * Shows a splash window at startup, awaits its asynchronous initialization, then makes a new
 * MainWindow the application's main window, shows it and closes the splash. ShowMainWindow reaches
 * the same end state from outside and also works when the main window already exists. A failure
 * during startup, or any exception reaching the dispatcher, is reported in a message box and the
 * application shuts down.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace SpotifyDiscordRPC
{
    public partial class App : Application
    {
        private AppSplashScreen _splashScreen;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Показываем заставку
            _splashScreen = new AppSplashScreen();
            _splashScreen.Show();

            // Запускаем инициализацию
            InitializeApplicationAsync();
        }

        /// <summary>
        /// Declared async void so Application_Startup can start it without waiting. Nothing can
        /// observe its task, so every exception has to be caught in here.
        /// </summary>
        private async void InitializeApplicationAsync()
        {
            try
            {
                // Асинхронная инициализация в заставке
                await _splashScreen.InitializeAppAsync();

                // После завершения инициализации создаём главное окно
                this.Dispatcher.Invoke(() =>
                {
                    var mainWindow = new MainWindow();
                    Application.Current.MainWindow = mainWindow;
                    mainWindow.Show();

                    // Закрываем заставку
                    _splashScreen.Close();
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при запуске приложения: {ex.Message}", "Ошибка",
                              MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        public void ShowMainWindow()
        {
            // The splash, shown first, becomes the application's main window on its own, so a
            // null check would never create the real one.
            if (!(Application.Current.MainWindow is MainWindow))
            {
                Application.Current.MainWindow = new MainWindow();
            }

            Application.Current.MainWindow.Show();
            Application.Current.MainWindow.Activate();

            // Закрываем заставку
            _splashScreen?.Close();
        }

        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show($"Критическая ошибка: {e.Exception.Message}", "Ошибка",
                          MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled stops the default crash, and Shutdown then ends the
            // application in an orderly way.
            e.Handled = true;
            Shutdown();
        }
    }
}
