// 示例：登录并打印结果码，关闭；再用新的 SocketAPI 发送一次上下分
// 用法：dotnet run --project example -- 服务器IP 端口 用户名 密码MD5
using System;
using QPServiceAPI;

string host = args[0];
int port = int.Parse(args[1]);

//登录
SocketAPI api = new SocketAPI(host, port);
SocketAPI.WebLoginRes loginRes = api.SocketLineLogin(args[2], args[3], 2);
Console.WriteLine($"login code: {loginRes.uCode}");
api.CloseSocket();

//上下分（发送后连接自动关闭）
new SocketAPI(host, port).SocketUserUpDownScore(args[2], args[3], 1001, 100, "0123456789abcdef0123456789ABCDEF");
Console.WriteLine("SocketUserUpDownScore sent: user 1001, amount 100");
