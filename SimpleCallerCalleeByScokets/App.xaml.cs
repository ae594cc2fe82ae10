namespace SimpleCallerCalleeByScokets {
    /// <summary>
    /// App.xaml etkileşim mantığı
    /// </summary>
    public partial class App {
    }
}
