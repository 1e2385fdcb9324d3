/*
 * Lets System.Text.Json read and write Avalonia's Optional<T> as the bare T value, with no wrapper
 * object. The factory accepts only constructed Optional<> types and builds a matching
 * OptionalConverterInner<T> by reflection.
 */
using Avalonia.Data;
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenneZa.Device.App.Services;

public class OptionalConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert)
    {
        if (!typeToConvert.IsGenericType)
        {
            return false;
        }

        if (typeToConvert.GetGenericTypeDefinition() != typeof(Optional<>))
        {
            return false;
        }

        return true;
    }

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        Type elementType = typeToConvert.GetGenericArguments()[0];

        // Uses the public parameterless constructor for the element type, so Optional<int> gets an
        // OptionalConverterInner<int>.
        return (JsonConverter)Activator.CreateInstance(typeof(OptionalConverterInner<>).MakeGenericType(new Type[] { elementType }),
            BindingFlags.Instance | BindingFlags.Public, null, null, null)!;
    }

    private class OptionalConverterInner<T> : JsonConverter<Optional<T>>
    {
        /// <summary>
        /// Any token that is read, JSON null included, yields an Optional that has a value; null
        /// becomes an Optional holding default(T).
        /// </summary>
        public override Optional<T> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
            => new Optional<T>(JsonSerializer.Deserialize<T>(ref reader, options));

        public override void Write(
            Utf8JsonWriter writer,
            Optional<T> value,
            JsonSerializerOptions options)
        {
            // An empty Optional is written as default(T): an empty Optional<int> writes 0, and
            // reading that back gives a filled Optional holding 0.
            JsonSerializer.Serialize(writer, value.GetValueOrDefault(), options);
        }
    }
}
