/*
 * Gives a fluent hook for registering masking providers on an IServiceCollection: AddProvider adds
 * the chosen provider as the single MaskingProviderBase service and returns the builder so calls
 * can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using StingrayDbMasking.Providers;

namespace StingrayDbMasking.Configuration;

public sealed class StingrayDbMaskingBuilder(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;

    /// <summary>Registers TProvider as the singleton MaskingProviderBase; the container builds it.</summary>
    public StingrayDbMaskingBuilder AddProvider<TProvider>() where TProvider : MaskingProviderBase
    {
        Services.AddSingleton<MaskingProviderBase, TProvider>();
        return this;
    }
}
