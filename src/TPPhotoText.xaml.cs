/*
 * Window that only loads its layout from XAML and adds no behaviour of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace MovieMaker.TemplateModule
{
    /// <summary>
    /// TPPhotoText.xaml 的交互逻辑
    /// </summary>
    public partial class TPPhotoText : Window
    {
        public TPPhotoText()
        {
            this.InitializeComponent();
        }
    }
}
