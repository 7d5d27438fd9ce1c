// A short host for the page: does what the Control Center does to load and show it.
using System;
using System.Windows;
using ControlCenter;
using SpgAsm;

namespace Example
{
    static class Program
    {
        /// <summary>
        /// WPF needs an STA thread for the Application and Window created here, so this attribute
        /// has to stay on Main.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application app = new Application();
            ResourceDictionary strings = new ResourceDictionary();
            // This registers the page's strings with the application so that InfraTools.GetString,
            // which looks keys up through Application.Current.FindResource, can find them.
            strings.Source = new Uri("/SpgAsm;component/Strings.xaml", UriKind.Relative);
            app.Resources.MergedDictionaries.Add(strings);

            DataSource ds = new DataSource();
            SPwdGen page = new SPwdGen();
            // The page is stored under its GetId before Initialize, so DataSource.GetPage can
            // already find it.
            ds.AddPage(page);
            page.Initialize(ds);

            Window window = new Window();
            window.Title = page.GetName();
            window.Icon = page.GetIcon();
            window.Content = page.GetPresenter();
            // DataSource keeps ViewSize from this event and passes it on as ViewSizeChanged.
            window.SizeChanged += new SizeChangedEventHandler(ds.OnViewSizeChanged);

            // The setter calls OnActivated with the previous page, which is null here.
            ds.CurrentPage = page;
            // Each command-line argument reaches CustomAction, in order, before the window is
            // shown.
            foreach (string arg in args)
                page.CustomAction(arg);
            app.Run(window);
        }
    }
}
