// Stands in for the Control Center host: the page interfaces the host loads pages through.
using System;
using System.Windows.Media.Imaging;

namespace ControlCenter
{
    public interface IControlCenter
    {
        void Initialize(DataSource ds);
        double GetMaxHeight();
        double GetMaxWidth();
        string GetId();
        void OnActivated(IPage lastPage);
        bool WillActivate();
        void CustomAction(string param);
        bool IsAvailable();
    }

    public interface IPage : IControlCenter
    {
        void LinkFired(byte number);
        bool IsChangePossible(ref object page);
        string GetName();
        string GetDescription();
        Array GetLinks();
        BitmapSource GetIcon();
        PagePresenter GetPresenter();
    }
}
