using System.Windows;
using System.Windows.Controls;

namespace SimpleCallerCalleeByScokets
{
    /// <summary>
    /// MainWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class MainWindow : Window
    {
        private MainViewModel MainViewModel { get; set; }
        public MainWindow()
        {
            InitializeComponent();
            // The view model is created here rather than through the locator, so the window and
            // ViewModelLocator.Main hold different instances of the same type.
            MainViewModel = new MainViewModel();
            DataContext = MainViewModel;
        }
    }
}
