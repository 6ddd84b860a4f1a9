/*
 * Loads the window's XAML; App supplies its data context.
 */
using System.Windows;

namespace BrareRix;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
