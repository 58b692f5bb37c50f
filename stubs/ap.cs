/*
 * Stand-in for the code's hidden string table, which is not part of this project: ps(id) gives the
 * id itself as text. It decodes nothing and holds no text of its own.
 */
using System.Globalization;

#pragma warning disable CS8981 // the callers name the class in lower case

internal static class ap
{
    public static string ps(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
