/*
 * Registers the root-namespace MainViewModel in MvvmLight's default SimpleIoc container and
 * exposes it through the common service locator. Main returns the container's cached instance on
 * every read.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;

namespace SimpleCallerCalleeByScokets.ViewModel
{
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);
  
            SimpleIoc.Default.Register<SimpleCallerCalleeByScokets.MainViewModel>();
        }

        public SimpleCallerCalleeByScokets.MainViewModel Main
        {
            get
            {
                return ServiceLocator.Current.GetInstance<SimpleCallerCalleeByScokets.MainViewModel>();
            }
        }

        public static void Cleanup()
        {
        }
    }
}
