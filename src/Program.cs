/*
 * Creates the logic and its form, gives the logic a reference back to the form, then runs the form
 * until it closes.
 */
using System;
using System.Windows.Forms;

namespace Kotoli
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            KotoliLogic logic = new KotoliLogic();
            KotoliForm form = new KotoliForm(logic);
            logic.KotoliForm = form;
            Application.Run(form);
        }
    }
}
