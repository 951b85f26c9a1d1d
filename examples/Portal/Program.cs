// Plays the ERP portal's part and no more: an MDI window with a menu entry per screen, each handing
// the login's connection string (the first argument) to U8DBTool's Main.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form portal = new Form { IsMdiContainer = true, Text = "Portal", Width = 1024, Height = 700 };
        MenuStrip menu = new MenuStrip();
        U8DBTool.Main tool = new U8DBTool.Main();
        string[,] screens = { { "数据库维护", "FrmMaintenance" }, { "运行状态", "FrmRunTime" }, { "数据库概况", "FrmDatabaseDetail" }, { "表统计", "FrmTableDetail" } };
        for (int i = 0; i < screens.GetLength(0); i++)
        {
            string name = screens[i, 1];
            menu.Items.Add(screens[i, 0], null, delegate { tool.Open(args[0], portal, name); });
        }
        portal.MainMenuStrip = menu;
        portal.Controls.Add(menu);
        Application.Run(portal);
    }
}
