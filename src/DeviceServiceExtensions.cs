/*
 * Helpers that read device CLI replies. They split "name = value" lines into a property and a
 * value, get an item number from a menu line, read the rest of a tokenizer line and pull a user
 * name out of a login notice. The span helpers split a token's text into its leading non-digit
 * part, used as the type, and its full text. Each regex is built once into a static field and
 * reused by the Try methods. TryGetValue runs TryExtractPropertyValue over a list of responses and
 * stops at the first matching property.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Panther.Server.CLIDynamicMenus;

namespace Panther.Server
{

   public static partial class DeviceServiceExtensions
   {
      // Static fields to store the generated regex instances
      public static readonly Regex _PropertyNameAndValueRegex = PropertyNameAndValueRegex();
      /// <summary>
      /// The greedy \S+\. backtracks to the last dot, so "a.b.c = 5" yields PROPERTY "c".
      /// </summary>
      public static readonly Regex _PropertyFullNameAndValueRegex = PropertyFullNameAndValueRegex();
      private static readonly Regex _ExtractMenuValueRegex = ExtractMenuValueRegex();
      private static readonly Regex _ExtractUserNameFromLogin = ExtractUserNameFromLogin();

      public static (string Value, string Type) ExtractNameInfo(this ref ReadOnlySpan<char> span, Token token)
      {
         // Slice based on the start and length from the token
         var slicedSpan = span.Slice(token.Start, token.Length);

         // Convert the slice to a string
         var valueString = slicedSpan.ToString();
         // The type is the text before the first digit, so a token "Port12" gives ("Port12",
         // "Port").
         var typeString = slicedSpan.GetObjectNameString();

         // Return both Value and Type
         return (valueString, typeString);
      }

      public static string GetObjectNameString(this ref ReadOnlySpan<char> s)
      {
         return s.Slice(0, s.GetTypeNameLength()).ToString();
      }

      public static string GetObjectNameString(this ref ReadOnlySpan<char> s, Token token)
      {
         var slicedSpan = s.Slice(token.Start, token.Length);
         return slicedSpan.Slice(0, slicedSpan.GetTypeNameLength()).ToString();
      }

      /// <summary>
      /// Counts characters up to the first ASCII digit: "Port12" gives 4. With no digit it gives
      /// the full length, and an empty span gives 0.
      /// </summary>
      public static int GetTypeNameLength(this ref ReadOnlySpan<char> s)
      {
         int i = 0;
         for (; i < s.Length; i++)
         {
            char c = s[i];

            // Check if the character is a number (stop at the first number)
            if (c >= '0' && c <= '9')
               break;
         }

         // Length of the leading non-numeric characters
         return i;
      }

      public static string NextValue(this ref CLITokenizer ct)
      {
         var tk = ct.NextToken();

         // A line with no more tokens yields an empty string instead of throwing.
         if (tk.TokenType == CLITokenType.EOL) return "";

         var tk2 = ct.NextEOLToken();

         // The slice starts at the first token and has length tk2.End - 1 - tk.Start, so it ends
         // one character before the EOL token's End.
         return ct.InputSpan.Slice(tk.Start, tk2.End - 1 - tk.Start).ToString();

      }

      /// <summary>
      /// Returns the first response whose extracted property equals propertyName exactly, in list
      /// order. If none matches, value is null, while TryExtractPropertyValue uses empty strings.
      /// </summary>
      public static bool TryGetValue(this List<string> responses, string propertyName, out string value, bool usePropertyFullPath = true)
      {
         value = null;

         foreach (var r in responses)
         {
            if (r.TryExtractPropertyValue(out var property, out var v, usePropertyFullPath))
            {
               if (property == propertyName)
               {
                  value = v;
                  return true;
               }
            }
         }

         return false;
      }

      [GeneratedRegex(@"(?<PROPERTY>\S+)\s+=\s+(?<VALUE>.*)$", RegexOptions.Compiled)]
      private static partial Regex PropertyNameAndValueRegex();

      [GeneratedRegex(@"\S+\.(?<PROPERTY>\S+)\s+=\s+(?<VALUE>.*)$", RegexOptions.Compiled)]
      private static partial Regex PropertyFullNameAndValueRegex();

      public static bool TryExtractPropertyValue(this string response, out string propertyName, out string value, bool usePropertyFullPath = true)
      {
         propertyName = string.Empty;
         value = string.Empty;

         // With usePropertyFullPath the dotted prefix is dropped and only the last segment is
         // compared. Otherwise the whole first non-space run is the property.
         var match = (usePropertyFullPath ? _PropertyFullNameAndValueRegex : _PropertyNameAndValueRegex).Match(response);

         if (match.Success)
         {
            propertyName = match.Groups["PROPERTY"].Value;
            // Only the value has trailing whitespace trimmed. TryExtractMenuValue returns its
            // value untrimmed.
            value = match.Groups["VALUE"].Value.TrimEnd();
         }

         return match.Success;
      }

      public static bool TryGetItemNumber(this string response, string prefix, out int number)
      {
         number = -1;

         if (response.TryExtractMenuValue(out string objectName, out string _))
         {
            // Create a Regex to match the prefix followed by digits
            Match match = Regex.Match(objectName, $@"{prefix}(?<NUMBER>\d+)");

            if (match.Success)
            {
               // Parse the matched digits as an integer
               number = int.Parse(match.Groups["NUMBER"].Value);
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// Unlike the property regexes, this one needs exactly one whitespace character before "=".
      /// </summary>
      [GeneratedRegex(@"(?<MENU>\S+)\s=\s+(?<VALUE>.*)$", RegexOptions.Compiled)]
      private static partial Regex ExtractMenuValueRegex();

      public static bool TryExtractMenuValue(this string response, out string menu, out string value)
      {
         menu = string.Empty;
         value = string.Empty;

         var match = _ExtractMenuValueRegex.Match(response);

         if (match.Success)
         {
            menu = match.Groups["MENU"].Value;
            value = match.Groups["VALUE"].Value;
         }

         return match.Success;
      }

      /// <summary>
      /// Anchored at the start, so the notice must begin the response.
      /// </summary>
      [GeneratedRegex(@"^!Info : User (?<USERNAME>\S+) Logged In")]
      private static partial Regex ExtractUserNameFromLogin();

      public static bool TryExtractUserNameFromLogin(this string response, out string username)
      {
         var match = _ExtractUserNameFromLogin.Match(response);

         if (match.Success)
         {
            username = match.Groups["USERNAME"].Value;
            return true;
         }

         // On failure username is empty, not null.
         username = "";
         return false;
      }


   }
}
