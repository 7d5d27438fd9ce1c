// Stands in for the Control Center host: the control that shows a page.
using System.Windows.Controls;

namespace ControlCenter
{
    public class PagePresenter : ContentControl
    {
        public IPage ChildPage
        {
            get { return (IPage)Content; }
            set { Content = value; }
        }
    }
}
