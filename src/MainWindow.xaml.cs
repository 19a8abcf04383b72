/*
 * Code-behind for the main WPF window, whose constructor only loads the content declared in its
 * XAML.
 */
using System.Windows;

namespace TagPrintingSoftware
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
