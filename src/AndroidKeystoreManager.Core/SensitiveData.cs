/*
 * Helpers that turn a password char array into a string or zero it in place.
 */
namespace AndroidKeystoreManager.Core;

public static class SensitiveData
{
    public static string AsString(char[] value)
    {
        return new string(value);
    }

    public static void Clear(char[] value)
    {
        if (value is null)
        {
            return;
        }

        // Zeroes every element of the caller's array in place.
        System.Array.Clear(value, 0, value.Length);
    }

}
