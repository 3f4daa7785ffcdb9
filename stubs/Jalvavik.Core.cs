// Stand-in for the maker's core library (Jalvavik.Core): service configurators, a type mapper that
// maps through the case registered for a pair of types, and string helpers.
using Jalvavik.Core.Mapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Jalvavik.Core.Utils
{
    public interface IServiceConfigurator
    {
    }

    public static class ActivatorUtils
    {
        /// <summary>Creates T through a constructor whose parameters all have default values, passing those.</summary>
        public static T CreateInstanceWithDefaultParams<T>()
        {
            var constructor = typeof(T).GetConstructors().First(c => c.GetParameters().All(p => p.HasDefaultValue));
            return (T)constructor.Invoke(constructor.GetParameters().Select(p => p.DefaultValue).ToArray());
        }
    }

    public static class ServiceConfiguratorExtensions
    {
        public static IServiceCollection AddScopedServiceConfigurator<TService, TImplementation>(this IServiceCollection services)
            where TService : class, IServiceConfigurator
            where TImplementation : class, TService
            => services.AddScoped<TService, TImplementation>();
    }
}

namespace Jalvavik.Core.Mapper
{
    public interface IMapperToCase<TSource, TModel>
    {
        TModel MapToModel(TSource source, object? context);
    }

    public interface IBidirectionalMapperCase<TRequest, TResponse, TModel> : IMapperToCase<TRequest, TModel>
    {
        TResponse MapFromModel(TModel model, object? context);
    }

    public interface ITypeMapper
    {
        TModel MapToModel<TSource, TModel>(TSource source, object? context = null);
        IEnumerable<TResponse> MapManyFromModels<TResponse, TModel>(IEnumerable<TModel> models, object? context = null);
    }
}

namespace Jalvavik.Core.Mapper.Dependency
{
    public class TypeMapperOptions
    {
        /// <summary>Mapping functions by (from type, to type).</summary>
        internal Dictionary<(Type, Type), Delegate> Maps { get; } = new();

        public TypeMapperOptions AddCase<TRequest, TResponse, TModel>(IBidirectionalMapperCase<TRequest, TResponse, TModel> mapperCase)
        {
            Maps[(typeof(TRequest), typeof(TModel))] = new Func<TRequest, object?, TModel>(mapperCase.MapToModel);
            Maps[(typeof(TModel), typeof(TResponse))] = new Func<TModel, object?, TResponse>(mapperCase.MapFromModel);
            return this;
        }
    }

    internal sealed class TypeMapper : ITypeMapper
    {
        private readonly TypeMapperOptions _options;

        public TypeMapper(IOptions<TypeMapperOptions> options)
        {
            _options = options.Value;
        }

        public TModel MapToModel<TSource, TModel>(TSource source, object? context = null)
            => Map<TSource, TModel>()(source, context);

        public IEnumerable<TResponse> MapManyFromModels<TResponse, TModel>(IEnumerable<TModel> models, object? context = null)
        {
            var map = Map<TModel, TResponse>();
            return models.Select(model => map(model, context)).ToList();
        }

        private Func<TFrom, object?, TTo> Map<TFrom, TTo>()
            => (Func<TFrom, object?, TTo>)_options.Maps[(typeof(TFrom), typeof(TTo))];
    }

    public static class TypeMapperServiceCollectionExtensions
    {
        public static IServiceCollection AddTypeMapper(this IServiceCollection services, Action<TypeMapperOptions> configure)
        {
            services.Configure(configure);
            services.TryAddSingleton<ITypeMapper, TypeMapper>();
            return services;
        }
    }
}

namespace Jalvavik.Core.Extensions
{
    public static class StringExtensions
    {
        public static bool IsValidStr(this string? value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>Keeps the first keepStart and the last keepEnd characters and masks the rest.</summary>
        public static string MaskPartial(this string value, int keepStart, int keepEnd)
        {
            if (value.Length <= keepStart + keepEnd)
                return new string('*', value.Length);
            return value[..keepStart] + new string('*', value.Length - keepStart - keepEnd) + value[^keepEnd..];
        }
    }
}
