/*
 * Shows an about page whose text comes from a language resource dictionary in the Language folder.
 * The constructor picks the dictionary from the current culture name, and setLanguage picks it
 * from a flag; both also show or collapse fortume and taobo to match. Each swap clears the merged
 * dictionaries before adding the new one, so at most one language dictionary is merged.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

namespace Bus_Servo_Terminal
{
    public partial class AboutUs : Page
    {
        public bool ChineseLan = true;
        public AboutUs()
        {
            InitializeComponent();

            string CurrentLanguage = System.Globalization.CultureInfo.CurrentCulture.Name;
            // Contains, not equality: any culture name holding "zh-CN" picks Chinese, while
            // "zh-TW" or "en-US" fall to DefaultLanguage.
            if (CurrentLanguage.Contains("zh-CN"))
            {
                CurrentLanguage = "zh-CN";
                ChineseLan = true;
            }
            else
            {
                CurrentLanguage = "DefaultLanguage";
                ChineseLan = false;
            }
            if (ChineseLan)
            {
                fortume.Visibility = Visibility.Visible;
                taobo.Visibility = Visibility.Visible;
            }
            else
            {
                fortume.Visibility = Visibility.Collapsed;
                taobo.Visibility = Visibility.Collapsed;
            }
            ResourceDictionary rs = null;
            // For example, "zh-CN" loads Language\zh-CN.xaml; if the result isn't a
            // ResourceDictionary, as yields null and the current resources stay.
            rs = Application.LoadComponent(new Uri("Language\\" + CurrentLanguage + ".xaml", UriKind.Relative)) as ResourceDictionary;
            if (rs != null)
            {
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(rs);
            }
        }

        //跳转链接
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marking the event handled stops the page's own navigation once the URI has been
            // passed to Process.Start.
            e.Handled = true;
        }

        /// <summary>
        /// True loads zh-CN and shows fortume and taobo; false loads DefaultLanguage and collapses
        /// them, even after construction.
        /// </summary>
        public void setLanguage(bool chineseLan)
        {
            ChineseLan = chineseLan;
            if (!ChineseLan)
            {
                fortume.Visibility = Visibility.Collapsed;
                taobo.Visibility = Visibility.Collapsed;
            }
            else
            {
                fortume.Visibility = Visibility.Visible;
                taobo.Visibility = Visibility.Visible;
            }
            ResourceDictionary rs = null;
            string CurrentLanguage = "";

            if (chineseLan)
            {
                CurrentLanguage = "zh-CN";
            }
            else
            {
                CurrentLanguage = "DefaultLanguage";
            }
            rs = Application.LoadComponent(new Uri("Language\\" + CurrentLanguage + ".xaml", UriKind.Relative)) as ResourceDictionary;

            if (rs != null)
            {
                if (this.Resources.MergedDictionaries.Count > 0)
                {
                    this.Resources.MergedDictionaries.Clear();
                }
                this.Resources.MergedDictionaries.Add(rs);
            }

        }
    }
}
