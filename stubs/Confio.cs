/*
 * Stand-in for the Confio settings library: a declared section is read from the host's
 * IConfiguration and deserialized with the settings context's JSON metadata; an absent section
 * gives the declaration's default.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Confio;

public interface ISettings<out T>
{
    T Read();
}

public interface ISettingsContext
{
    IReadOnlyList<SettingsDeclaration> GetSettingsDeclarations();
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class SettingsSectionAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

public sealed class SettingsDeclaration
{
    private SettingsDeclaration(Action<IServiceCollection> register) => Register = register;

    internal Action<IServiceCollection> Register { get; }

    public static SettingsDeclaration Create<T>(JsonSerializerContext context, string section, Func<Type, T?> factory)
        where T : class
    {
        var typeInfo = (JsonTypeInfo<T>)context.GetTypeInfo(typeof(T))!;
        return new(services => services.AddSingleton<ISettings<T>>(provider =>
            new Settings<T>(provider.GetRequiredService<IConfiguration>().GetSection(section), typeInfo, factory)));
    }

    private sealed class Settings<T>(IConfigurationSection section, JsonTypeInfo<T> typeInfo, Func<Type, T?> factory)
        : ISettings<T> where T : class
    {
        public T Read()
        {
            if (!section.Exists())
            {
                return factory(typeof(T))!;
            }
            var json = new JsonObject();
            foreach (var child in section.GetChildren())
            {
                json[child.Key] = child.Value;
            }
            return json.Deserialize(typeInfo)!;
        }
    }
}
