/*
 * Starts the WinForms app on Form0801, taking the first command-line argument as the current user
 * ID, or null when none is given.
 */
using System;
using System.Windows.Forms;

namespace MideRio
{
    public static class Program
    {
        // 로그인한 사용자 ID
        public static string CurrentUserId;

        [STAThread]
        public static void Main(string[] args)
        {
            CurrentUserId = args.Length > 0 ? args[0] : null;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form0801());
        }
    }
}
