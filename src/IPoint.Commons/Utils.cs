/*
 * String, collection and logging helpers. The DocumentType here shares its name with the enum in
 * FacturacionElectronica_Facturante, so code importing both namespaces has to qualify it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace IPoint.Commons.Utils
{
    public enum DocumentType
    {
        StandardDocument = 1,
        BallotDocument = 3
    }

    public static class StringUtils
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// True for null as well as empty; Any stops after the first element, so large sequences
        /// aren't fully enumerated.
        /// </summary>
        public static bool IsEmpty<T>(IEnumerable<T> lista)
        {
            return lista == null || !lista.Any();
        }

        public static string FormatString(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        /// <summary>
        /// Trimming happens before the length check, so "  abcdef " with max 4 and trim gives
        /// "abcd"; null returns null.
        /// </summary>
        public static string LimitMaxLength(string value, int maxLength, bool trim)
        {
            if (value == null) return null;
            if (trim) value = value.Trim();
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        public static bool IsValidEmail(string email)
        {
            return !IsNullOrWhiteSpace(email) && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string QuitSpaces_Dots_Dash(string value)
        {
            // "12.345.678-9" becomes "123456789"; null propagates to null.
            return value?.Replace(" ", "").Replace(".", "").Replace("-", "");
        }
    }

    public static class LogHelper
    {
        //log de facturación del POS: Logs/Facturacion_aaaa_MM_dd.txt junto al programa
        public static void LogFacturacionMessage(string message)
        {
            // The folder sits next to the executable; CreateDirectory does nothing if it exists,
            // and each day gets its own file appended line by line.
            string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(logPath);
            File.AppendAllText(Path.Combine(logPath, $"Facturacion_{DateTime.Today:yyyy_MM_dd}.txt"), $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} - {message}{Environment.NewLine}");
        }
    }
}
