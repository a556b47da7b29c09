/*
 * Splits separator-delimited text into floats and swaps path separator characters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class svCommon
{
    public static int ParseList(List<float> Data, char separator, string list)
    {
        int i = 0;

        string temp = "";
        for (int n = 0; n < list.Length; n++)
        {
            // Reaching the last character flushes the final token. For "1.5;2" with ';', 1.5 is
            // added at index 3 and 2 at index 4, and the method returns 2. An empty string returns
            // 0, and a null Data still counts tokens.
            if (list[n] == separator || n == list.Length-1) // we have a value we want to add
            {
                if(n == list.Length-1)
                    temp += list[n].ToString();

                if (Data != null)
                    Data.Add(float.Parse(temp));

                i++;
                temp = "";
            }
            else    // haven't reached a point where we should divide yet
            {
                temp += list[n].ToString();
            }
        }
        return i;
    }

    public static string ConvertPath(string fileName, bool toMac)
    {
        if (toMac)
            return fileName.Replace('\\', '/');
        else
            return fileName.Replace('/', '\\');
    }
}
