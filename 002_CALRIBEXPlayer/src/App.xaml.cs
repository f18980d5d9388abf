/*
 * Sets up the Silverlight application: the constructor hooks the startup, exit and
 * unhandled-exception events before loading its XAML, and startup shows a new Page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace CALRIBEX.Player
{
    public partial class App : Application
    {
        public App()
        {
            this.Startup += new StartupEventHandler(this.Application_Startup);
            this.Exit += new EventHandler(this.Application_Exit);
            this.UnhandledException += new EventHandler<ApplicationUnhandledExceptionEventArgs>(this.Application_UnhandledException);

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // RootVisual can be assigned only once per run, so the page is created here at
            // startup.
            this.RootVisual = new Page();
        }

        private void Application_Exit(object sender, EventArgs e)
        {

        }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            
        }
    }
}
