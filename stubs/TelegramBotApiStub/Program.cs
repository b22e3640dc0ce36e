// A loopback stand-in for the Telegram Bot API method sendMessage, used by
// examples/NotificationsExample. It listens on 127.0.0.1 only, on the port given as the first
// argument or on a free one, checks the bot token shape and the request as the Bot API does, and
// answers each accepted message with {"ok":true,"result":{"message_id":N}}, N counting up from 1.
// Usage: dotnet run --project stubs/TelegramBotApiStub [port]
using TelegramBotApiStub;

using var standIn = TelegramBotApiStandIn.Start(args.Length > 0 ? int.Parse(args[0]) : 0, Console.Out);
Console.WriteLine(standIn.Endpoint);
Console.WriteLine("Ctrl+C stops the stand-in.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
