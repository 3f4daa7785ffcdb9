// Plain stand-in for the maker's localization package (Jalvavik.Localization): this module ships no
// translation resources and nothing reads translations, so registering an assembly's resources does
// nothing here.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Jalvavik.Localization;

public static class TranslationServiceCollectionExtensions
{
    public static IServiceCollection AddTranslationsFromResource(this IServiceCollection services, Assembly assembly)
        => services;
}
