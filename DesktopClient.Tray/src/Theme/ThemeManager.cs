/*
 * Applies one theme resource dictionary, loaded from the DesktopClient.Resources assembly next to
 * this assembly, either to the whole application or to single controls. The attached Theme
 * property only acts as a trigger. Any change of its value on a ContentControl reloads the
 * dictionary into that control, and the string value itself is never read.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.Tray.Theme
{
    public static class ThemeManager
    {
        public static readonly DependencyProperty ThemeProperty =
            DependencyProperty.RegisterAttached(
                "Theme",
                typeof(string),
                typeof(ThemeManager),

                new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(OnThemeChanged)));

        /// <summary>
        /// Every call reads and loads the resource assembly from disk again before loading the
        /// Theme.xaml component. The result is null when that component is not a
        /// ResourceDictionary.
        /// </summary>
        public static ResourceDictionary GetThemeResourceDictionary()
        {
            LoadWithoutCache("DesktopClient.Resources.dll");
            return Application.LoadComponent(new Uri("/DesktopClient.Resources;component/Theme/Theme.xaml", UriKind.Relative)) as ResourceDictionary;
        }

        public static void ApplyTheme(this Application app)
        {
            var dictionary = GetThemeResourceDictionary();
            if (dictionary != null)
            {
                // Clearing first replaces any previously merged dictionaries instead of stacking
                // themes. A null dictionary leaves the resources untouched.
                app.Resources.MergedDictionaries.Clear();
                app.Resources.MergedDictionaries.Add(dictionary);
            }
        }

        public static void ApplyTheme(this ContentControl control)
        {
            var dictionary = GetThemeResourceDictionary();
            if (dictionary != null)
            {
                control.Resources.MergedDictionaries.Clear();
                control.Resources.MergedDictionaries.Add(dictionary);
            }
        }

        public static string GetTheme(DependencyObject d)
        {
            return (string)d.GetValue(ThemeProperty);
        }

        public static void SetTheme(DependencyObject d, string value)
        {
            d.SetValue(ThemeProperty, value);
        }

        private static void OnThemeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ContentControl control)
            {
                control.ApplyTheme();
            }
        }

        private static Assembly LoadWithoutCache(string path)
        {
            // The whole file is read into a buffer and the assembly is loaded from those bytes
            // rather than from the path. The stream is disposed on leaving this block.
            using (var fileStream = new FileStream(GetFullAssemblyPath(path), FileMode.Open, FileAccess.Read))
            {
                var buffer = new byte[fileStream.Length];
                fileStream.Read(buffer, 0, buffer.Length);

                return Assembly.Load(buffer);
            }
        }

        private static string GetFullAssemblyPath(string path)
        {
            var executingAssembly = Assembly.GetExecutingAssembly().Location;
            var assemblyPath = Path.GetDirectoryName(executingAssembly);
            return Path.Combine(assemblyPath, path);
        }
    }
}
