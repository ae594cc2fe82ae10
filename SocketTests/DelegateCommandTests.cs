/*
 * Checks that a DelegateCommand can execute only when it is given an action, and that Execute
 * passes its parameter through to that action.
 */
using FileTransfer11;
using NUnit.Framework;

namespace SocketTests
{
    [TestFixture]
    public class DelegateCommandTests
    {
        [Test]
        public void CanExecute_OnlyWithAnAction_AndExecuteRunsIt()
        {
            object received = null;
            var command = new DelegateCommand(parameter => received = parameter);

            Assert.IsFalse(new DelegateCommand(null).CanExecute(null));
            Assert.IsTrue(command.CanExecute(null));

            command.Execute("mesaj");
            Assert.AreEqual("mesaj", received);
        }
    }
}
