/*
 * Normalizes the phone number and email of a UssAdObject in place. A value that passes its
 * RegexUtil check is kept, trimmed, with a country prefix added to phone numbers that lack one. A
 * value that fails, or a phone number given when no default prefix is set, is set to null. Each
 * rejection adds a Warning to the caller's list and writes a debug trace line.
 */
using System;
using System.Collections.Generic;
using QuaneTia.CommonUtils.RegexUtil;
using QuaneTia.Uss.ConnectorCommon.Models;

namespace QuaneTia.Uss.AdConnector
{
    public class Validator
    {
        /// <summary>
        /// Keeps a reference to the object whose value was dropped, together with text that
        /// includes the rejected value.
        /// </summary>
        public class Warning
        {
            public Warning(UssAdObject affectedObj, string message)
            {
                AffectedObject = affectedObj;
                Message = message;
            }
            
            public UssAdObject AffectedObject { get; }
            public string Message { get; }
        }

        public static void ValidateUssAdObject(ref UssAdObject ussObject, string defaultPhonePrefix, ref List<Warning> validationResult)
        {
            if (!string.IsNullOrWhiteSpace(ussObject.PhoneNumber))
            {
                // Without a prefix, every non-blank phone number is dropped, even one that already
                // starts with "+".
                if (string.IsNullOrWhiteSpace(defaultPhonePrefix))
                {
                    var warning = new Warning(ussObject, "Phone number not imported: No default phone prefix has been set");
                    validationResult.Add(warning);
                    QuaneTia.Aspects.Trace.Debug(() => "Validation warning: Dn:" + warning.AffectedObject.DistinguishedName + "|Msg:" + warning.Message);
                    ussObject.PhoneNumber = null;
                }
                else
                {
                    //default phone prefix is set, check phone number is valid
                    defaultPhonePrefix = defaultPhonePrefix.Trim().Trim(new[] { '+' });
                    // Spaces and plus signs are stripped from the local prefix copy only, so "
                    // +420 " becomes "420" and the caller's string is unchanged.
                    ussObject.PhoneNumber = ussObject.PhoneNumber.Trim();
                    if (RegexUtil.IsPhoneNumber(ussObject.PhoneNumber))
                    {
                        // With prefix "420", "123 456" becomes "+420 123 456", while a number
                        // already starting with "+" is kept as it is.
                        if (!ussObject.PhoneNumber.StartsWith("+"))
                        {
                            ussObject.PhoneNumber = "+" + defaultPhonePrefix + " " + ussObject.PhoneNumber;
                        }
                    }
                    else
                    {
                        // The message is built before the field is nulled, so the warning keeps
                        // the rejected value.
                        var warning = new Warning(ussObject, "Invalid format of phone number: " + ussObject.PhoneNumber);
                        validationResult.Add(warning);
                        QuaneTia.Aspects.Trace.Debug(() => "Validation warning: Dn:" + warning.AffectedObject.DistinguishedName + "|Msg:" + warning.Message);
                        ussObject.PhoneNumber = null;
                    }
                }
            }
            else
            {
                // Blank or whitespace-only values become null, so later code sees either a checked
                // value or null.
                ussObject.PhoneNumber = null;
            }

            if (!string.IsNullOrWhiteSpace(ussObject.Email))
            {
                ussObject.Email = ussObject.Email.Trim();
                if (!RegexUtil.IsEmail(ussObject.Email))
                {
                    var warning = new Warning(ussObject, "Invalid format of email: " + ussObject.Email);
                    validationResult.Add(warning);
                    QuaneTia.Aspects.Trace.Debug(() => "Validation warning: Dn:" + warning.AffectedObject.DistinguishedName + "|Msg:" + warning.Message);
                    ussObject.Email = null;
                }
            }
            else
            {
                ussObject.Email = null;
            }
        }

    }
}
