/*
 * Entry point that builds the Autofac container and hands it to Topshelf. Topshelf runs FinworkSvc
 * as a Windows service under LocalSystem, starts it automatically, and calls its Start and Stop.
 * The services other than FinworkSvc are registered as single instances, so JobHelpers, LocalDBSvc
 * and the rest are shared by every consumer.
 */
using Autofac;
using Autofac.Extras.Quartz;
using FinworkService.Modules;
using FinworkService.Repository;
using FinworkService.Support;
using System.Reflection;
using Topshelf;
using Topshelf.Autofac;
using Topshelf.ServiceConfigurators;
using Topshelf.Serilog;
using Serilog.Events;

namespace FinworkService
{
    class Program
    {
        static void Main(string[] args)
        {
            var container = BuildContainer();

            HostFactory.Run(x =>
            {
                x.UseSerilog();
                x.UseAutofacContainer(container);
                x.Service<FinworkSvc>(s =>
                {
                    s.ConstructUsingAutofacContainer();
                    s.WhenStarted(ssvc => ssvc.Start());
                    s.WhenStopped(ssvc => ssvc.Stop());
                });

                x.RunAsLocalSystem();
                x.StartAutomatically();

                x.SetDescription("Finwork Cloud Services");
                x.SetDisplayName("Finwork Cloud Services");
                x.SetServiceName("FinworkService");
            });
        }

        internal static IContainer BuildContainer()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule(new SerilogModule());
            builder.RegisterType<FinworkSvc>();
            builder.RegisterType<BackupSvc>().As<IBackupSvc>().SingleInstance();
            builder.RegisterType<JobHelpers>().As<IJobHelpers>().SingleInstance();
            builder.RegisterType<LocalDBSvc>().As<ILocalDBSvc>().SingleInstance();                        
            builder.RegisterType<FinworkGeneral>().As<IFinworkGeneral>().SingleInstance();
            // Supplies the IScheduler that JobHelpers receives. The jobs module registers the IJob
            // types of this assembly, so the scheduler builds BackupJob through the container with
            // its IBackupSvc injected.
            builder.RegisterModule<QuartzAutofacFactoryModule>();
            builder.RegisterModule(new QuartzAutofacJobsModule(Assembly.GetExecutingAssembly())); // Quartz Jobs Running in Autofac            

            return builder.Build();
        }        
    }
}
