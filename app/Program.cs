/*
 * Starts the WPF application. One FileLogger and one EngineStub are created and passed to the
 * services that take them, and every service is registered on the application before the main
 * window runs. Once the main window has drawn its content, either the project file named by the
 * first argument is opened over it or the template picker is shown modally. A failure in either is
 * logged and shown rather than ending the program.
 */
using System;
using System.IO;
using System.Windows;
using MovieMaker.Bll.Interfaces;
using MovieMaker.Bll.Services;
using MovieMaker.Common.Utls;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.GAService.ITF;
using MovieMaker.Infrastructure;
using MovieMaker.Infrastructure.Interfaces;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Plugin;
using MovieMaker.Stubs;
using MovieMaker.TemplateModule;
using MovieMaker.TemplateModule.TemplateProject;
using MovieMaker.UICommon.Dialog;

namespace MovieMaker.App
{
    /// <summary>
    /// The start: registers the services, shows the main window and opens the template picker
    /// over it, or the saved template project given on the command line.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Closing the main window ends the program, even while other windows are still open.
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var logger = new FileLogger();
            var engine = new EngineStub();
            // The services registered below that take a logger or engine all share these same two
            // objects.
            app.AddService<ILog>(logger);
            app.AddService<IPCContainer>(engine);
            app.AddService<IThumb>(new ThumbManager(logger, PathUtils.ThumbCachePath));
            app.AddService<IUserOperateData>(new UserOperateData(logger));
            app.AddService<IFileOpration>(new FileOpration(logger, engine));
            app.AddService<IRotateFlipStateManager>(new RotateFlipStateManager());
            app.AddService<ITemplateRepository>(new TemplateRepository(logger));
            app.AddService<IDialogService>(new DialogService());
            app.AddService<IPluginController>(new PluginController());
            app.AddService<ISkinManger>(new SkinManager());
            app.AddService<IGAService>(new GAServiceStub(logger));

            var mainWindow = new Window { Title = "MovieMaker", Width = 1200, Height = 800, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            // Waiting for ContentRendered means the main window is already on screen when the
            // project or the picker opens.
            mainWindow.ContentRendered += (s, e) =>
            {
                try
                {
                    // A first argument that is not an existing file is ignored, and the picker
                    // opens instead.
                    if (args.Length > 0 && File.Exists(args[0]))
                    {
                        new TemplateProjectManage().OpenProject(args[0], false, mainWindow);
                    }
                    else
                    {
                        new TemplateMainWindow().ShowDialog();
                    }
                }
                catch (Exception ex)
                {
                    // The program keeps running after the error, and the main window stays open
                    // under the message.
                    logger.Log(LogType.Fatal, "start fail", ex);
                    MessageBox.Show(mainWindow, ex.Message, mainWindow.Title);
                }
            };
            app.Run(mainWindow);
        }
    }
}
