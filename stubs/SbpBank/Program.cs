// Starts the bank and customer-screen stand-ins on loopback until the process is stopped.
// Usage: SbpBank.exe [bankPort] [screenPort] [login] [password]
using System;
using System.IO;
using System.Threading;

namespace SbpBank
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var bank = new Bank(args.Length > 0 ? int.Parse(args[0]) : 9443, args.Length > 2 ? args[2] : "merchant",
                args.Length > 3 ? args[3] : "secret");
            var screen = new CustomerScreen(args.Length > 1 ? int.Parse(args[1]) : 9150, Path.GetFullPath("customer-qr.gif"));
            Console.WriteLine($"Bank stand-in: {bank.Url}; guest pays with POST {bank.Url}/guest/pay {{\"qrcId\": ..., \"amount\": <kopecks>}}, day close: POST {bank.Url}/guest/settle");
            Console.WriteLine($"Customer screen stand-in: {screen.Url}; shown QR in {screen.ImagePath}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
