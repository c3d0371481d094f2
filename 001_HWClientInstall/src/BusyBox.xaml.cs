/*
 * Defines a user control whose constructor only loads its XAML, and ResourceInfo, which holds two
 * image path strings and is reached through one shared, lazily created instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace HWClientInstall
{
	/// <summary>
	/// BusyBox.xaml
	/// </summary>
    public partial class BusyBox : UserControl
	{
        public BusyBox()
        {
            // Required to initialize variables
            InitializeComponent();
        }

	}

    public class ResourceInfo
    {
        private static ResourceInfo m_resourceInfo;
        public static ResourceInfo Ins
        {
            get
            {
                // The first read of Ins creates the instance, and later reads return that same
                // one. The constructor is public, so other separate instances can still be made.
                if (m_resourceInfo == null)
                {
                    m_resourceInfo = new ResourceInfo();
                }
                return m_resourceInfo;
            }
        }
        
        public ResourceInfo()
        {
            // Both defaults are relative paths that start one folder up, and either can be
            // reassigned later through its setter.
            imgTitlePath = "../Image/jz_title.png";
            imgBackgroundPath = "../Image/jz.png";
        }

        public string imgTitlePath
        {
            get;
            set;
        }
        public string imgBackgroundPath
        {
            get;
            set;
        }

    }

}
