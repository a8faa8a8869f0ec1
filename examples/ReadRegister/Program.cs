using System;
using System.Threading;
using Veltano.PluManager;

// Connects to the register on the port given, as the main window does, and prints what the
// register holds: its name and version, tax rates, departments and PLUs, or the error.
// Usage: mono ReadRegister.exe PORT
class Program
{
    static int Main(string[] args)
    {
        CommunicationManager manager = new CommunicationManager(args[0]);
        ManualResetEvent done = new ManualResetEvent(false);
        CommunicationManager.CommunicationManagerCompletedEventArgs outcome = null;
        manager.CommunicationManagerCompleted += (sender, e) => { outcome = e; done.Set(); };
        manager.StartCommunication(COMMUNICATION_COMMAND.CASH_CONNECTION);
        done.WaitOne();

        if (outcome.Message != COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL)
        {
            Console.WriteLine("Error: " + outcome.Exception.Message);
            return 1;
        }
        Console.WriteLine("Register: " + manager.CashRegisterName + " " + manager.CashRegisterVersion);
        Console.WriteLine("Tax rates:");
        foreach (TaxItem tax in manager.TaxItemsList)
            Console.WriteLine("  " + tax.showRate);
        Console.WriteLine("Departments:");
        foreach (DepartmentItem department in manager.DepartmentItemsList)
            Console.WriteLine("  " + department.Index + " " + department.Name);
        Console.WriteLine("PLUs:");
        foreach (PluItem plu in manager.PluItemsList)
            if (plu.IsUsed)
                Console.WriteLine("  " + plu.Index + " " + plu.Name + " " + plu.UnitPrice.ToString("0.00") + " (barcode " + plu.Barcode + ", stock " + plu.Stock + ")");
        return 0;
    }
}
