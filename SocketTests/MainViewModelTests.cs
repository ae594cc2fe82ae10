/*
 * Checks that a new main view model lets only GoOnlineCommand execute before it goes online, and
 * that the view model locator hands out a Main view model in that same starting state.
 */
using NUnit.Framework;
using SimpleCallerCalleeByScokets;

namespace SocketTests
{
    [TestFixture]
    public class MainViewModelTests
    {
        [Test]
        public void BeforeGoOnline_OnlyGoOnlineCanExecute()
        {
            var viewModel = new MainViewModel();

            Assert.IsTrue(viewModel.GoOnlineCommand.CanExecute(null));
            Assert.IsFalse(viewModel.GoOfflineCommand.CanExecute(null));
            Assert.IsFalse(viewModel.ConnectCommand.CanExecute(null));
            Assert.IsFalse(viewModel.SendMessageToClientsCommand.CanExecute(null));
            Assert.IsFalse(viewModel.SendMessageToAll.CanExecute(null));
        }

        [Test]
        public void Locator_HandsOutTheWindowsViewModel()
        {
            // Fetched through the locator rather than constructed directly.
            MainViewModel viewModel = new SimpleCallerCalleeByScokets.ViewModel.ViewModelLocator().Main;

            Assert.IsTrue(viewModel.GoOnlineCommand.CanExecute(null));
        }
    }
}
