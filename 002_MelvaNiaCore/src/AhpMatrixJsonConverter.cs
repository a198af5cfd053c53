/*
 * Converts a two-dimensional double array to and from JSON as nested arrays, one inner array per
 * row. Reading goes through a jagged array first and then copies it into the matrix. Writing walks
 * the rows in order and, within each row, every column.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaNia.Core;

/// <summary>Writes a double[,] as an array of rows and reads it back.</summary>
public sealed class AhpMatrixJsonConverter : JsonConverter<double[,]>
{
    public override double[,]? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var rows = JsonSerializer.Deserialize<double[][]>(ref reader, options);
        if (rows is null) return null;

        // Ragged input is widened to the longest row, and shorter rows keep zeros in their missing
        // cells: rows [1,2] and [3] read as [[1,2],[3,0]].
        var columns = rows.Length == 0 ? 0 : rows.Max(r => r.Length);
        var matrix = new double[rows.Length, columns];
        for (int i = 0; i < rows.Length; i++)
            for (int j = 0; j < rows[i].Length; j++)
                matrix[i, j] = rows[i][j];
        return matrix;
    }

    public override void Write(Utf8JsonWriter writer, double[,] value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        for (int i = 0; i < value.GetLength(0); i++)
        {
            writer.WriteStartArray();
            for (int j = 0; j < value.GetLength(1); j++)
                writer.WriteNumberValue(value[i, j]);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
    }
}
