/*
 * Autofac module that builds one Serilog logger at Information level, writing to trace, console
 * and daily rolling text files under logs. It sets this logger as the static Log.Logger and
 * registers the same instance as ILogger for constructor injection.
 */
using Autofac;
using Serilog;
using Serilog.Core;
using System;

namespace FinworkService.Modules
{
    public class SerilogModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            Logger log = new LoggerConfiguration()
                .MinimumLevel.Information()
                
                .WriteTo.Trace() // To Visual Studio
                .WriteTo.Console() // To Topshelf Service conf tool
                .WriteTo.RollingFile("logs\\FinworService-{Date}.txt") // To text file
                .CreateLogger()
                ;

            Log.Logger = log;

            builder
                .RegisterInstance(log)
                .As<ILogger>();
        }
    }
}
