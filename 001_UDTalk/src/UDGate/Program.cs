/*
 * Starts the UDGate Windows Forms app: enables visual styles, creates the UDGateMain window, keeps
 * it in the public static MainForm field, then runs its message loop.
 */
using System;
using System.Windows.Forms;

namespace UDGate
{
    static class Program
    {
        public static UDGateMain MainForm;
        
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm = new UDGateMain();
            Application.Run(MainForm);
        }
    }
}
