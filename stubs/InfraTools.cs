// Stands in for the Control Center host: its resources, policies, skin, focus and language helpers.
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ControlCenter
{
    public static class InfraTools
    {
        public static string GetString(string key)
        {
            return (string)Application.Current.FindResource(key);
        }

        // A policy is read from the environment variable of its name.
        public static T GetPolicy<T>(string name, T defaultValue)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (value == null)
                return defaultValue;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public static double GetFixedGridHeight(Grid grid)
        {
            double height = 0;
            foreach (RowDefinition row in grid.RowDefinitions)
                if (!row.Height.IsStar)
                    height += row.ActualHeight;
            return height;
        }
    }

    public static class Skin
    {
        public static string GetSkinPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skin");
        }
    }

    public static class FocusHelper
    {
        public static void Focus(UIElement element)
        {
            element.Focus();
        }
    }

    public static class UnmanagedUtils
    {
        public static int InfraGetLangId()
        {
            return CultureInfo.CurrentUICulture.LCID;
        }
    }

    public static class Constants
    {
        public const string UpgradeWebPage = "UpgradeWebPage";
        public const string UpgradeWebPageDefault = "http://localhost/upgrade";
    }
}
