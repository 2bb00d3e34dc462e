/*
 * Starts the application by applying the shared startup configuration and then running the
 * spectrum window until it closes.
 */
namespace MusicEQ
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // Application.Run returns when the form closes, which ends the process.
            Application.Run(new Form1());
        }
    }
}
