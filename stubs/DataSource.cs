// Stands in for the Control Center host: the data the host shares with its pages.
using System;
using System.Collections;
using System.IO;
using System.Windows;
using QlClr.GenPwd;

namespace ControlCenter
{
    public class DataSource
    {
        Hashtable _pages = new Hashtable();
        IPage _currentPage;
        Identity _identifiedUser = new Identity();

        public string Instructions;
        public string Links;
        public Size ViewSize;

        public event SizeChangedEventHandler ViewSizeChanged;

        public void AddPage(IPage page)
        {
            _pages[page.GetId()] = page;
        }

        public IPage GetPage(string id)
        {
            return (IPage)_pages[id];
        }

        public IPage CurrentPage
        {
            get { return _currentPage; }
            set
            {
                IPage lastPage = _currentPage;
                _currentPage = value;
                if (value != null)
                    value.OnActivated(lastPage);
            }
        }

        public Identity IdentifiedUser
        {
            get { return _identifiedUser; }
        }

        // The host forwards the SizeChanged of its view here.
        public void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewSize = e.NewSize;
            if (ViewSizeChanged != null)
                ViewSizeChanged(sender, e);
        }

        public bool CanAutoExportUser()
        {
            return InfraTools.GetPolicy<string>("AutoExportFile", "").Length > 0;
        }

        public void OnAutoExportUser(object sender, EventArgs e)
        {
            StreamWriter writer = new StreamWriter(InfraTools.GetPolicy<string>("AutoExportFile", ""));
            try
            {
                foreach (GeneratedPassword stored in _identifiedUser.GeneratedPasswords)
                    writer.WriteLine(string.Join("\t", new string[] { stored.Name, stored.Password, stored.Created.ToString("s"), stored.Url }));
            }
            finally
            {
                writer.Close();
            }
        }
    }
}
