/*
 * Holds the complexity rules for the system password and checks a candidate password against them.
 * The rules come from two packed integers that a credential manager object returns. The internal
 * constructor requests them and calls SetProperties to unpack each byte into a field, but only
 * when the request's result is zero or more; otherwise the initial field values remain. Read-only
 * properties publish the fields. VerifyComplexity tests a password against them in sequence until
 * one fails, and relies on TestMaxRepeatChars for the per-character limit.
 */
namespace ElviRio
{
    public class SystemPasswordProperties
    {
        int min_alpha_chars;
        int min_numeric_chars; 
        int min_special_chars;
        int max_repeat_count;
        bool _isASCII;
        bool _pwdJumperRemoved;
        bool req_upper_lower_chars;
            
        /// <summary>
        /// These starting values hold when nothing is decoded: lengths 4 to 8, scan codes only, up
        /// to 8 of any character, and deletion allowed.
        /// </summary>
        int _minLength = 4;
        int _maxLength = 8;
        bool _isScanCodes = true;
        bool _isAlphaNumeric;
        int _maxRepeatCount = 8;
        bool _bCanBeDeleted = true;

        /// <summary>
        /// nRes1 receives the request's result, and nRes2 and nRes3 receive the two packed words
        /// that SetProperties takes apart.
        /// </summary>
        int nRes1;
        int nRes2;
        int nRes3;

         internal SystemPasswordProperties()
         { 
             try
             {
                 PBMCredentialManager.CBiosPasswordsClass bios = new PBMCredentialManager.CBiosPasswordsClass();
                 nRes1 = bios.SystemPasswordComplexityProperties( out nRes2, out nRes3);
                 // Decoding is skipped on a negative result, leaving the starting values.
                 if (nRes1 >= 0)
                 {
                     SetProperties();
                 }
             }
             catch(System.Exception oEx)
             {
                 // An exception from the credential object is written to the trace output and the
                 // starting values are kept.
                 System.Diagnostics.Trace.WriteLine(oEx.Message + oEx.StackTrace);
             }
         }

        public bool PwdJumperRemoved
        {
            get
            {
                return _pwdJumperRemoved;
            }
        }
        public int MinLength
        {
            get
            {
                return _minLength;
            }
        }
        public int MaxLength
        {
            get
            {
                return _maxLength;
            }
        }
        public int MaxRepeatCount
        {
            get
            {
                return _maxRepeatCount;
            }
        }
        public bool IsPasswordRestrictedToScanCodes
        {
            get
            {
                return _isScanCodes;
            }
        }
        public bool IsPasswordRestrictedToASCII
        {
            get
            {
                return _isASCII;
            }
        }
        public bool IsPasswordRestrictedToAlphaNumeric
        {
            get
            {
                return _isAlphaNumeric;
            }
        }
        public int MinAlphaChars
        {
            get
            {
                return min_alpha_chars;
            }
        }
        public int MinNumericChars
        {
            get
            {
                return min_numeric_chars;
            }
        }
        public bool CanBeDeleted
        {
            get
            {
                return _bCanBeDeleted;
            }
        }
        public int MinSpecialChars
        {
            get
            {
                return min_special_chars;
            }
        }
        public bool RequireUpperAndLowerCaseChars
        {
            get
            {
                return req_upper_lower_chars;
            }
        }
        /// <summary>
        /// The rules are tested in sequence: length, alphanumeric-only, minimum letter, digit and
        /// other-character counts, repeat limit, then mixed case. Each later test runs only while
        /// bRet remains true. A zero-length string skips all of them and yields true.
        /// </summary>
        public bool VerifyComplexity(string strPassword)
        {
            bool bRet = true;
            string _pwdString = strPassword;
            
            try
            {
                if (strPassword.Length > 0)
                {
                    // Length 4 and length 8 both pass when the bounds are 4 and 8. The comparisons
                    // include both ends.
                    bRet = _pwdString.Length <= this.MaxLength;
                    if (bRet)
                        bRet = (_pwdString.Length >= this.MinLength);

                    if (bRet)
                    { // we have a valid password length
                        if (this.IsPasswordRestrictedToAlphaNumeric)
                        {
                            // Any match of a character outside a-z, A-Z and 0-9 fails this rule,
                            // so "pass 12" is rejected for its space.
                            System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
                            bRet = !rex.IsMatch(_pwdString);
                        }
                        if (bRet)
                        {
                            if (this.MinAlphaChars > 0)
                            {
                                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[a-zA-Z]");
                                System.Text.RegularExpressions.MatchCollection mc = rex.Matches(_pwdString);
                                bRet = (mc.Count >= this.MinAlphaChars);
                            }
                        }
                        if (bRet)
                        {
                            if (this.MinNumericChars > 0)
                            {
                                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[0-9]");
                                System.Text.RegularExpressions.MatchCollection mc = rex.Matches(_pwdString);
                                bRet = (mc.Count >= this.MinNumericChars);
                            }
                        }
                        if (bRet)
                        {
                            if (this.MinSpecialChars > 0)
                            {
                                // Counts every character that is not an ASCII letter or digit.
                                // "x#y$1" holds two such characters, so it fails a minimum of
                                // three.
                                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
                                System.Text.RegularExpressions.MatchCollection mc = rex.Matches(_pwdString);
                                bRet = (mc.Count >= this.MinSpecialChars);
                            }
                        }
                        if (bRet)
                        // if this if passed then we have a valid number of special, alpha and numericals
                        {
                            // MaxRepeatCount reads _maxRepeatCount, which holds the decoded byte,
                            // or 8 by default. Passwords no longer than the limit skip the scan.
                            if (this.MaxRepeatCount < _pwdString.Length)
                            {
                                bRet = TestMaxRepeatChars(_pwdString, this.MaxRepeatCount);
                            }
                        }
                        if (bRet)
                        {
                            if (this.RequireUpperAndLowerCaseChars)
                            {
                                // Reset to false so the rule needs both a lowercase and an
                                // uppercase ASCII letter. "abc1" fails and "aBc1" passes.
                                bRet = false;
                                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[a-z]");
                                System.Text.RegularExpressions.MatchCollection mc = rex.Matches(_pwdString);
                                if (mc.Count > 0)
                                {
                                    rex = new System.Text.RegularExpressions.Regex("[A-Z]");
                                    mc = rex.Matches(_pwdString);
                                    if (mc.Count > 0)
                                    {
                                        bRet = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (System.Exception NoPatience)
            {
                // On an exception the message is displayed and the value bRet had reached is
                // returned.
                System.Windows.MessageBox.Show(NoPatience.Message.ToString());
            }
            return bRet ;
    }
        void SetProperties()
        {
            // Tracing nRes2 = 0x01060C02: the low byte 0x02 marks the jumper removed, 0x0C gives
            // MaxLength 12, 0x06 gives MinLength 6, and 0x01 is the flags byte.
            _pwdJumperRemoved = ( (nRes2 & 0xFF) == 0x2);
            _maxLength = ((nRes2 & 0xFF00) >> 8);
            _minLength = ((nRes2 & 0xFF0000) >> 16);
            // Because 0xFF000000 is typed uint, the expression is evaluated as long. Only bits 24
            // to 31 of nRes2 survive the mask, so the shift yields 0 to 255.
            byte flags = (byte)( ( nRes2 & 0xFF000000) >> 24);
            // With flags 0x01, bit 1 set lifts the scan-code restriction and the other three bits
            // are clear: no alphanumeric restriction, deletable, and no mixed-case rule.
            _isScanCodes = ((flags & 1) == 0);
            _isAlphaNumeric = ((flags & 2) > 0);
            _bCanBeDeleted = ((flags & 4) == 0);
            req_upper_lower_chars = ((flags & 8) > 0);
            
            // Each byte of nRes3 is one limit, lowest first: letters, digits, other characters,
            // then the repeat limit. For example, 0x03010002 asks for two letters, no digits and
            // one other character, and allows three of any character.
            min_alpha_chars =  nRes3 & 0xFF;
            min_numeric_chars =  (nRes3 & 0xFF00) >> 8;
            min_special_chars = (nRes3 & 0xFF0000) >> 16;
            max_repeat_count = (int)( ( nRes3 & 0xFF000000) >> 24);
            _maxRepeatCount = max_repeat_count;

        }

        /// <summary>
        /// Tallies the total occurrences of each distinct character, wherever they sit in the
        /// password, and stops with false at the first tally above the limit. The Hashtable records
        /// characters already tallied so they are not counted again. For example, "xyxzx" with
        /// limit 2 gives 'x' a tally of 3 and fails.
        /// </summary>
        bool TestMaxRepeatChars(string password , int max_repeat_chars)
        {
            bool ret = true;
            System.Collections.Hashtable _counter = new System.Collections.Hashtable();

            for (int i = 0; i < password.Length; i++)
            {
                int num_matches = 0;
                if (_counter.ContainsKey(password[i]) == false)
                {
                    for (int j = i; j < password.Length; j++)
                    {
                        if (password[i] == password[j])
                            num_matches++;
                    }
                    _counter.Add(password[i], num_matches);
                    if (num_matches > max_repeat_chars)
                    {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }
    }
}
