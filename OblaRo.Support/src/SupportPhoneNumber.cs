/*
 * Accepts only ten-digit strings that match a fixed set of allowed leading digit patterns, and
 * returns them with a +1 prefix.
 */
using System.Text.RegularExpressions;

namespace OblaRo.Support;

static class SupportPhoneNumber {
  static readonly Regex UsNumber=new(
    @"\A(?:983[2-57-9][0-9]{6}|(?:2(?:0[1-35-9]|1[02-9]|2[03-57-9]|3[1459]|4[08]|5[1-46]|6[0279]|7[02469]|8[13])|3(?:0[1-57-9]|1[02-9]|2[013-79]|3[0-24679]|4[167]|5[0-3]|6[01349]|8[056])|4(?:0[124-9]|1[02-579]|2[3-5]|3[0245]|4[023578]|58|6[349]|7[02589]|8[04])|5(?:0[1-57-9]|1[0235-8]|20|3[0149]|4[01]|5[179]|6[1-47]|7[0-5]|8[0256])|6(?:0[1-35-9]|1[024-9]|2[03689]|3[016]|4[0156]|5[01679]|6[0-279]|78|8[0-269])|7(?:0[1-46-8]|1[2-9]|2[04-8]|3[0-2478]|4[0378]|5[47]|6[02359]|7[0-59]|8[156])|8(?:0[1-68]|1[02-8]|2[0168]|3[0-2589]|4[03578]|5[046-9]|6[02-5]|7[028])|9(?:0[1346-9]|1[02-9]|2[0589]|3[0146-8]|4[01357-9]|5[12469]|7[0-3589]|8[04-69]))[2-9][0-9]{6})\z",
    RegexOptions.CultureInvariant);
  /// <summary>
  /// On rejection, including null or the wrong length, e164 is set to empty and the result is
  /// false. For example, "2015550123" yields "+12015550123".
  /// </summary>
  public static bool TryNormalize(string digits,out string e164)=>
    (e164=digits is null || digits.Length!=10 || !UsNumber.IsMatch(digits)?"":"+1"+digits)!="";
}
