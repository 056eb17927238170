// SQL Server yerine geçen sunucunun başlatıcısı: dotnet run --project stubs/SqlSunucu -- [port] [veri klasörü] [kullanıcı] [parola]
using SqlSunucu;

var port = args.Length > 0 ? int.Parse(args[0]) : 14330;
var klasor = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "sql-veri");
await using var sunucu = TdsSunucu.Baslat(klasor, port, args.Length > 2 ? args[2] : "sa", args.Length > 3 ? args[3] : "sa");
Console.WriteLine($"SqlSunucu 127.0.0.1:{sunucu.Port} dinliyor, veri: {Path.GetFullPath(klasor)}");
var bitti = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; bitti.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => bitti.TrySetResult();
await bitti.Task;
