/*
 * Runs the program's Main on its own STA thread, as Windows Forms needs, finds the main window in
 * Application.OpenForms, reads its title through Invoke on the window's thread, stops its data
 * threads and clicks the exit button, expecting Main to return within ten seconds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WebX.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainOpensTheMainWindowAndItsExitButtonEndsIt()
        {
            MethodInfo main = typeof(elveTix.WebX).Assembly.EntryPoint;
            var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            elveTix.WebX window = null;
            Assert.True(Processes.WaitFor(() => (window = Application.OpenForms.OfType<elveTix.WebX>().FirstOrDefault()) != null, 20));
            Assert.Equal("设备云X  V1.1", (string)window.Invoke(new Func<string>(() => window.Text)));

            Reflect.StopData(window);
            window.Invoke(new Action(() => Reflect.Get<Button>(window, "btnExit").PerformClick()));
            Assert.True(thread.Join(10000));
        }
    }
}
