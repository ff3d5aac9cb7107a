/*
 * Registers the MySQL provider on the masking builder, first binding any configure callback to
 * MySqlMaskingOptions so the provider's injected options see those values.
 */
using Microsoft.Extensions.DependencyInjection;
using StingrayDbMasking.Configuration;

namespace StingrayDbMasking.MySql;

public static class MySqlStingrayDbMaskingBuilderExtensions
{
    public static StingrayDbMaskingBuilder AddMySql(this StingrayDbMaskingBuilder builder, Action<MySqlMaskingOptions>? configure = null)
    {
        if (configure is not null)
        {
            builder.Services.Configure(configure);
        }

        return builder.AddProvider<MySqlMaskingProvider>();
    }
}
