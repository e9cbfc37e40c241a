// Stands in for the POS front that loads the plug-in: it sets up the stand-in front, creates the
// plug-in's IFrontPlugin class and runs the cashier's typed commands, one call of the front each.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;

namespace Example
{
    /// <summary>
    /// Reads the --config and --data options, sets up the in-memory front and the plug-in, then
    /// runs one typed command per line until the input ends or a line reads quit.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The usage text is printed once at start-up and is also added to the messages for a
        /// missing argument or an unknown command.
        /// </summary>
        private const string Usage = "commands: user NAME PIN | session open|close | order N SUM [SOURCE] [TYPE] | delivery N courier|pickup SUM [SOURCE] | item N STATUS | items N STATUS | pay N SUM | status N ORDERSTATUS | delivery-status N STATUS | kitchen N STATUS | opened N MINUTES | post CHANNEL JSON | press CAPTION | wait SECONDS | orders | quit";

        public static int Main(string[] args)
        {
            string config = null, data = null;
            // Arguments are read in pairs, so a last flag with no value after it is ignored. An
            // unknown flag is skipped together with its value, and a repeated flag keeps its last
            // value.
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--config") config = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            }
            // Exit code 2 means that either option was missing. Nothing has been loaded or copied
            // at this point.
            if (config == null || data == null)
            {
                Console.WriteLine("usage: --config FILE --data DIR");
                return 2;
            }

            var plugin = Assembly.Load("Plugin.AutoClosing");
            // The config file is copied as config.xml into the folder of the plug-in's assembly,
            // replacing any file already there. This happens before the plug-in's class is
            // created.
            File.Copy(config, Path.Combine(Path.GetDirectoryName(plugin.Location), "config.xml"), true);
            Directory.CreateDirectory(data);

            // One directory serves both as the data storage path and as the configs path.
            var front = new InMemoryFront(data, data);
            // The context must be filled before CreateInstance, because the plug-in's constructor
            // already runs at creation. Services is left null.
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = front;
            PluginContext.Notifications = front;
            PluginContext.Integration = front;

            // This takes the first non-abstract type that implements IFrontPlugin. First throws
            // when the assembly has no such type.
            var pluginType = plugin.GetTypes().First(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            var instance = (IFrontPlugin)Activator.CreateInstance(pluginType);
            // The shutdown reason is checked only this once, right after the plug-in is
            // constructed.
            if (PluginContext.ShutdownReason != null)
                Console.WriteLine($"Plugin asked for shutdown: {PluginContext.ShutdownReason}");
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Blank lines and lines starting with # are skipped without being echoed, so a
                // command script can carry comments.
                if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith("#"))
                    continue;
                Console.WriteLine("> " + line);
                // A failing command prints its message after "!" and the loop goes on. Any change
                // the front made before the throw stays in place.
                try
                {
                    Run(front, line.Trim());
                }
                catch (Exception e)
                {
                    Console.WriteLine($"! {e.Message}");
                }
            }

            // The plug-in is disposed only when the loop ends normally.
            instance.Dispose();
            return 0;
        }

        private static void Run(InMemoryFront front, string line)
        {
            // The line is already trimmed and not blank, so words[0] always exists.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string Arg(int i) => i < words.Length ? words[i] : throw new ArgumentException($"{words[0]}: argument {i} is missing ({Usage})");
            // Rest joins the words with single spaces, so runs of spaces inside a caption or JSON
            // shrink to one. It gives an empty string when no words are left.
            string Rest(int i) => string.Join(" ", words.Skip(i));
            // The order number is always word 1.
            int Number() => int.Parse(Arg(1), CultureInfo.InvariantCulture);
            decimal Sum(int i) => decimal.Parse(Arg(i), CultureInfo.InvariantCulture);
            // Names are matched without regard to case. IsDefined rejects numbers that TryParse
            // accepts but no member has: "7" parses as an OrderStatus, yet it has only four
            // members, so it is refused.
            T Enum<T>(int i) where T : struct => System.Enum.TryParse<T>(Arg(i), true, out var v) && System.Enum.IsDefined(typeof(T), v)
                ? v : throw new ArgumentException($"{Arg(i)} is not one of {string.Join(", ", System.Enum.GetNames(typeof(T)))}");

            switch (words[0])
            {
                case "user": front.AddUser(Arg(1), Arg(2)); break;
                case "session":
                    if (Arg(1) == "open") front.OpenCafeSession();
                    else if (Arg(1) == "close") front.CloseCafeSession();
                    else throw new ArgumentException("session open|close");
                    break;
                // SOURCE and TYPE are optional; a missing one is passed as null.
                case "order": front.AddOrder(Number(), Sum(2), words.ElementAtOrDefault(3), words.ElementAtOrDefault(4)); break;
                case "delivery":
                    // Any word other than courier or pickup throws before the order is added.
                    var type = Arg(2) == "courier" ? OrderServiceTypes.DeliveryByCourier
                        : Arg(2) == "pickup" ? OrderServiceTypes.DeliveryByClient : throw new ArgumentException("delivery N courier|pickup SUM [SOURCE]");
                    front.AddDeliveryOrder(Number(), type, Sum(3), words.ElementAtOrDefault(4));
                    break;
                case "item": front.AddItem(Number(), Enum<OrderItemStatus>(2)); break;
                case "items": front.SetItemsStatus(Number(), Enum<OrderItemStatus>(2)); break;
                case "pay": front.Prepay(Number(), Sum(2)); break;
                case "status": front.SetStatus(Number(), Enum<OrderStatus>(2)); break;
                case "delivery-status": front.SetDeliveryStatus(Number(), Enum<DeliveryStatus>(2)); break;
                case "kitchen":
                    var kitchenOrder = front.SetKitchenStatus(Number(), Enum<KitchenOrderProcessingStatus>(2));
                    // Number() parses word 1 again just for the message.
                    Console.WriteLine($"kitchen order {kitchenOrder.Id} of order {Number()}: {kitchenOrder.ProcessingStatus}");
                    break;
                // The open time becomes now minus MINUTES. For example, "opened 5 90" makes order
                // 5 opened 90 minutes ago; fractions are allowed, and a negative value gives a
                // time in the future.
                case "opened": front.SetOpenTime(Number(), DateTime.Now.AddMinutes(-double.Parse(Arg(2), CultureInfo.InvariantCulture))); break;
                case "post": front.Post(Arg(1), Rest(2)); break;
                case "press":
                    // The caption is everything after "press", so it may contain spaces. Only the
                    // first button with that exact caption is run.
                    if (!front.PressButton(Rest(1))) Console.WriteLine($"! no button {Rest(1)}");
                    break;
                // Reading commands stops for the given seconds, fractions allowed, as in "wait
                // 1.5".
                case "wait": Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1), CultureInfo.InvariantCulture))); break;
                case "orders":
                    // A non-delivery order shows "-" as its delivery status, and its external data
                    // is listed as key=value pairs.
                    foreach (var o in front.Orders)
                        Console.WriteLine($"order {o.Number}: {o.Status}, delivery {(o as FrontDeliveryOrder)?.DeliveryStatus.ToString() ?? "-"}, sum {o.ResultSum}, paid {o.ProcessedPaymentsSum}, external data {string.Join(", ", o.ExternalData.Select(d => d.Key + "=" + d.Value.Value))}");
                    break;
                default: throw new ArgumentException($"unknown command {words[0]} ({Usage})");
            }
        }
    }
}
