// Does the host's part for one order: sets up the host stand-in, loads the plugin as the host would,
// prints the order's bill and waits for the plugin's background check to pay and close the order.
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.FenleTia;
using Resto.Front.Api.Host;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new FrontHost(Path.GetFullPath("example-data"));
            host.PaymentTypes.Add(new PaymentType { Name = "СБП", PaymentSystemKey = "Torlenia" });
            Order order = host.AddOrder(1500m);
            // Mono reads no userSettings from an exe's config file, as .NET does: they are handed on here.
            var settings = (ApplicationSettingsBase)typeof(FenleTia).Assembly.GetType("Resto.Front.Api.FenleTia.Properties.Settings")
                .GetProperty("Default").GetValue(null);
            var section = (ClientSettingsSection)ConfigurationManager.GetSection("userSettings/Resto.Front.Api.FenleTia.Properties.Settings");
            foreach (SettingElement setting in section.Settings)
                settings[setting.Name] = setting.Value.ValueXml.InnerText;
            host.LoadPlugin(() => new FenleTia());

            var bill = host.Notifications.BillChequePrinting.Raise(order.Id);
            Console.WriteLine($"Bill of order {order.Number}, {order.ResultSum}, QR document:{Environment.NewLine}{bill?.AfterFooter}");
            Console.WriteLine("Waiting up to 3 minutes for the payment...");
            for (int i = 0; i < 180 && order.Status != OrderStatus.Closed; i++)
                Thread.Sleep(1000);

            Console.WriteLine($"Order {order.Number}: {order.Status}");
            foreach (PaymentItem item in order.PaymentItems)
                Console.WriteLine($"Payment: {item.Type.Name} {item.Sum}, processed: {item.IsProcessed}");
            Environment.Exit(0);
        }
    }
}
