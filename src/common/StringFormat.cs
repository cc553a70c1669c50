/*
 * Turns numbers into display text: English ordinals, currency amounts and short K/M/B counts.
 * Every integer ordinal overload hands its work to the ulong version. Currency formatting uses a
 * lookup from ISO currency code to culture, built once when the class is first used.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using System;

namespace common {

public static class StringFormat {
    
    public static string ToOrdinalString(this int num)
    {
        // Zero and negative values get no suffix here, while the uint and ulong overloads turn 0
        // into 0th.
        if (num <= 0) return num.ToString();
         
        return ((ulong)num).ToOrdinalString();
    }
    
    public static string ToOrdinalString(this uint num)
    {
        return ((ulong)num).ToOrdinalString();
    }
    
    public static string ToOrdinalString(this long num)
    {
        if (num <= 0) return num.ToString();
         
        return ((ulong)num).ToOrdinalString();
    }
    
    public static string ToOrdinalString(this ulong num)
    {
        // A last-two-digit value of 11 to 13 takes th before the last-digit rule is applied, so
        // 112 gives 112th but 21 gives 21st.
        var tenRemainder = num%100;
        if (tenRemainder >= 11 && tenRemainder <= 13)
        {
            switch (tenRemainder-11)
            {
            case 0: 
            case 1: 
            case 2: 
                return num + "th";
            }
        }
        tenRemainder = num % 10;
        if (tenRemainder >= 1 && tenRemainder <= 3)
        {
            switch (tenRemainder-1)
            {
            case 0: 
                return num + "st";
            case 1: 
                return num + "nd";
            case 2: 
                return num + "rd";
            }
        }
        return num + "th";
    }
    
    public static string FormatCurrency(this decimal amount, string currencyCode)
    { 
        CultureInfo ci;	
        if (ISOCurrenciesToACultureMap != null && ISOCurrenciesToACultureMap.TryGetValue(currencyCode, out ci) && ci != null) {
            return string.Format(ci, "{0:C}", amount);
        }

        // An unknown code falls back to the code plus two decimals in the current culture, for
        // example XYZ 3.50.
        return string.Format("{0} {1:0.00}", currencyCode, amount);
    }
    
    public static string BigNumberFormat(long number)
    {
        // Values below 10000 stay plain, so 9999 does not become 9.999K.
        if (number < 10000) return number + "";
        return BigNumberFormat(number+"");
    }

    public static string BigNumberFormat(string number)
    {
        System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"^\d+$");
        System.Text.RegularExpressions.Match match = regex.Match(number);
        // A minus sign, an empty string or any other non-digit input comes back unchanged.
        if (!match.Success) return number;

        if (number.Length <= 3) return number;


        // The digit count picks the unit: 4 to 6 digits give K, 7 to 9 give M, and 10 to 12 give
        // B. cut is the number of trailing digits the unit absorbs.
        string suffixStr = "B";
        int cut = 9;
        if (number.Length <= 9)
        {
            suffixStr = "M";
            cut = 6;
        }
        if (number.Length <= 6)
        {
            suffixStr = "K";
            cut = 3;
        }

        if (number.Length <= 12)
        {
            string numPrefix = number.Substring(0, number.Length - cut);
            char[] numPostfix = number.Substring(number.Length - cut).ToCharArray();
            bool nonZeroFound = false;
            // Decimals appear only when a nonzero digit falls within the four shown digits, and
            // digits are truncated, not rounded. So 1000567 gives 1M, 1234567 gives 1.234M,
            // 1200000 gives 1.200M, and 123456 gives 123.4K.
            for (int i = 0; i < 4 - numPrefix.Length; i++)
            {
                if (numPostfix[i] != '0')
                {
                    nonZeroFound = true;
                    break;
                }
            }
            if (nonZeroFound)
            {

                numPrefix += ".";
                int k = 0;
                while (numPrefix.Length < 5)
                {
                    numPrefix += numPostfix[k];
                    k++;
                }
            }
            return numPrefix + suffixStr;
        }
        else
        {
            // Above twelve digits only whole billions are kept.
            return number.Substring(0, number.Length - 9) + "B";
        }

    }

    private class MyCulture
    {
        public CultureInfo c;
        public string symbol;
        public MyCulture(CultureInfo c_, string symbol_)
        {
            c = c_;
            symbol = symbol_;
        }
    }
    
    /// <summary>
    /// Keys ignore case, and when cultures share a currency the first one enumerated is kept.
    /// </summary>
    private static readonly Dictionary<string, CultureInfo> ISOCurrenciesToACultureMap =
        CultureInfo.GetCultures(CultureTypes.AllCultures).Where(c => !c.IsNeutralCulture).
        Select(c =>
        {
            // A culture with no RegionInfo for its LCID throws here and is dropped.
            try
            {
                return new MyCulture(c, new RegionInfo(c.LCID).ISOCurrencySymbol);
            }
            catch
            {
            }
            return null;
        }).Where(x => x != null).
            GroupBy(x => x.symbol).
            ToDictionary(g => g.Key, g => g.First().c, StringComparer.OrdinalIgnoreCase);
        
}

}
