// The start program: does the host's part and no more. It boots the stand-in device on the app's
// assembly, starts the manifest's MainLauncher activity and hands standard input to the device.
class Program
{
    static int Main() => StandIn.Device.Run(typeof(WorkTime.App).Assembly, System.Console.In);
}
