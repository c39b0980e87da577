// Stand-in for Autofac.Extras.Quartz, which the package registry does not serve: the two modules
// that Program.cs registers, handed on to the served Quartz and Autofac.
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using System;
using System.Collections.Specialized;
using System.Reflection;

namespace Autofac.Extras.Quartz
{
    /// <summary>
    /// Registers the one scheduler, whose job factory resolves the job classes from the container.
    /// </summary>
    public class QuartzAutofacFactoryModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.Register(c =>
            {
                var properties = new NameValueCollection { ["quartz.scheduler.instanceName"] = Guid.NewGuid().ToString() };
                var scheduler = new StdSchedulerFactory(properties).GetScheduler().Result;
                scheduler.JobFactory = new AutofacJobFactory(c.Resolve<ILifetimeScope>());
                return scheduler;
            }).As<IScheduler>().SingleInstance();
        }

        class AutofacJobFactory : IJobFactory
        {
            readonly ILifetimeScope _scope;

            public AutofacJobFactory(ILifetimeScope scope)
            {
                _scope = scope;
            }

            public IJob NewJob(TriggerFiredBundle bundle, IScheduler scheduler) => (IJob)_scope.Resolve(bundle.JobDetail.JobType);

            public void ReturnJob(IJob job) { }
        }
    }

    /// <summary>
    /// Registers the IJob classes of an assembly.
    /// </summary>
    public class QuartzAutofacJobsModule : Module
    {
        readonly Assembly _assembly;

        public QuartzAutofacJobsModule(Assembly assembly)
        {
            _assembly = assembly;
        }

        protected override void Load(ContainerBuilder builder) => builder.RegisterAssemblyTypes(_assembly).AssignableTo<IJob>();
    }
}
