/*
 * Holds the complexity rules for the administrator password and checks a candidate password
 * against them. The rules arrive as two packed integers returned by a credential manager object.
 * The internal constructor fetches them, and when the call's result is not negative, SetProperties
 * splits them byte by byte into the fields; otherwise the field initializers stay in force. The
 * read-only properties expose those fields. VerifyComplexity applies them in a fixed order and
 * stops at the first rule that fails, with TestMaxRepeatChars doing the counting for the repeat
 * rule.
 */
namespace ElviRio
{
    public class SystemAdminPasswordProperties
    {
        int min_alpha_chars;
        int min_numeric_chars; 
        int min_special_chars;
        int max_repeat_count;
        bool _isASCII;
        bool _pwdJumperRemoved;
        bool req_upper_lower_chars;
            
        /// <summary>
        /// These defaults apply when the rules are not decoded: length 4 to 8, restricted to scan
        /// codes, a repeat limit of 8 and a deletable password.
        /// </summary>
        int _minLength = 4;
        int _maxLength = 8;
        bool _isScanCodes = true;
        bool _isAlphaNumeric;
        int _maxRepeatCount = 8;
        bool _bCanBeDeleted = true;

        /// <summary>
        /// nRes1 holds the fetch result, and nRes2 and nRes3 hold the packed rule words that
        /// SetProperties decodes.
        /// </summary>
        int nRes1;
        int nRes2;
        int nRes3;

         internal SystemAdminPasswordProperties()
         { 
             try
             {
                 PBMCredentialManager.CBiosPasswordsClass bios = new PBMCredentialManager.CBiosPasswordsClass();
                 nRes1 = bios.AdminPasswordComplexityProperties( out nRes2, out nRes3);
                 // A negative result skips decoding, so the defaults above stay in force.
                 if (nRes1 >= 0)
                 {
                     SetProperties();
                 }
             }
             catch(System.Exception oEx)
             {
                 // An exception from creating or calling the object ends up here and also leaves
                 // the defaults in place.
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
        /// Checks run in this order: length range, alphanumeric-only restriction, minimum letters,
        /// digits and other characters, repeat limit, then mixed case. Each runs only while bRet is
        /// still true, so the first failure decides. An empty string skips every check and returns
        /// true.
        /// </summary>
        public bool VerifyComplexity(string strPassword)
        {
            bool bRet = true;
            string _pwdString = strPassword;
            
            try
            {
                if (strPassword.Length > 0)
                {
                    // Both bounds are inclusive. With MinLength 4 and MaxLength 8, lengths 4
                    // through 8 pass and 9 fails.
                    bRet = _pwdString.Length <= this.MaxLength;
                    if (bRet)
                        bRet = (_pwdString.Length >= this.MinLength);

                    if (bRet)
                    { // we have a valid password length
                        if (this.IsPasswordRestrictedToAlphaNumeric)
                        {
                            // Any character outside ASCII letters and digits, including a space or
                            // an accented letter, counts as a match and fails the restriction.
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
                                // Special means anything that is not an ASCII letter or digit, so
                                // "ab 1!" has two: the space and the exclamation mark.
                                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9]");
                                System.Text.RegularExpressions.MatchCollection mc = rex.Matches(_pwdString);
                                bRet = (mc.Count >= this.MinSpecialChars);
                            }
                        }
                        if (bRet)
                        // if this if passed then we have a valid number of special, alpha and numericals
                        {
                            // MaxRepeatCount returns _maxRepeatCount, which SetProperties sets
                            // from the decoded firmware value; otherwise it keeps its default
                            // of 8. A password no longer than the
                            // limit cannot exceed it, so the scan is skipped.
                            if (this.MaxRepeatCount < _pwdString.Length)
                            {
                                bRet = TestMaxRepeatChars(_pwdString, this.MaxRepeatCount);
                            }
                        }
                        if (bRet)
                        {
                            if (this.RequireUpperAndLowerCaseChars)
                            {
                                // Starts false so the rule passes only when at least one lowercase
                                // and one uppercase ASCII letter are both found.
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
                // An exception from the checks is shown in a message box, and the method returns
                // whatever bRet held at that point.
                System.Windows.MessageBox.Show(NoPatience.Message.ToString());
            }
            return bRet ;
    }
        void SetProperties()
        {
            // Worked example with nRes2 = 0x09041002: the low byte 0x02 sets the jumper flag, the
            // next byte gives MaxLength 16, the next gives MinLength 4, and the top byte 0x09
            // becomes the flags.
            _pwdJumperRemoved = ( (nRes2 & 0xFF) == 0x2);
            _maxLength = ((nRes2 & 0xFF00) >> 8);
            _minLength = ((nRes2 & 0xFF0000) >> 16);
            // 0xFF000000 is a uint literal, so the mask is computed as long and a negative nRes2
            // cannot spread its sign into the shifted byte.
            byte flags = (byte)( ( nRes2 & 0xFF000000) >> 24);
            // With flags 0x09, bit 1 set clears the scan-code restriction, bit 2 clear leaves
            // alphanumeric off, bit 4 clear keeps the password deletable, and bit 8 set requires
            // mixed case.
            _isScanCodes = ((flags & 1) == 0);
            _isAlphaNumeric = ((flags & 2) > 0);
            _bCanBeDeleted = ((flags & 4) == 0);
            req_upper_lower_chars = ((flags & 8) > 0);
            
            // nRes3 packs one count per byte, lowest first: minimum letters, digits and other
            // characters, then the repeat limit. For example, 0x02000101 means one letter, one
            // digit, no other characters and at most two of any character.
            min_alpha_chars =  nRes3 & 0xFF;
            min_numeric_chars =  (nRes3 & 0xFF00) >> 8;
            min_special_chars = (nRes3 & 0xFF0000) >> 16;
            max_repeat_count = (int)( ( nRes3 & 0xFF000000) >> 24);
            _maxRepeatCount = max_repeat_count;

        }

        /// <summary>
        /// Counts how often each distinct character appears anywhere in the password, not just in a
        /// row, and fails as soon as one count exceeds the limit. Starting the inner loop at a
        /// character's first position still counts every occurrence. The Hashtable makes later
        /// positions of the same character skip the count. For example, "aabab" with limit 2 counts
        /// 'a' three times and returns false.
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
