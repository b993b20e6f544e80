namespace WxShopBd.App;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        if (MainForm.LoginGate(out var db, out var talents, out var cloud))
            Application.Run(new MainForm(db, talents, cloud));
    }
}
