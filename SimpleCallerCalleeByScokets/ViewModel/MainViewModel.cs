/*
 * An MvvmLight view model with no state or behaviour.
 */
using GalaSoft.MvvmLight;

namespace SimpleCallerCalleeByScokets.ViewModel
{
    public class MainViewModel : ViewModelBase
    {
        public MainViewModel()
        {
        }
    }
}
