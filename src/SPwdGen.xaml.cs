/*
 * Drives a WPF page that builds random passwords from chosen character groups, shows an estimated
 * strength and can store each result with the identified user. Each option is a property whose
 * setter raises PropertyChanged for itself and for the values derived from it (forced counts,
 * per-group maxima, the compound group and the strength figures), which keeps the XAML bindings
 * current. Setters on counts and length also keep the total of forced counts within the length.
 * They do this by shrinking the counts or growing the length through OnMaxNumChanged and
 * LowerNums. The host must call Initialize with a DataSource before OnActivated, which loads the
 * defaults once. The Generate command then places forced characters at random free positions,
 * fills the rest from the compound or hexadecimal group with a cryptographic generator, and stores
 * the result unless told not to.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Globalization;
using ControlCenter;
using QlClr.GenPwd;
using PasswordBankClr;

namespace SpgAsm
{
    public partial class SPwdGen : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Last generated password. The display binds to it, and the copy command is enabled only
        /// while it is non-empty.
        /// </summary>
        string _password;
        /// <summary>
        /// Total length. Its setter keeps the forced counts summing to no more than this.
        /// </summary>
        int _passwordLength;
        string _passwordName;

        /// <summary>
        /// Whether each main group feeds the compound group. _useOther gates all the
        /// other-character toggles on the next line.
        /// </summary>
        bool _useLowerCase, _useUpperCase, _useDigits, _useOther;
        bool _useDash, _useUnderline, _useDot, _useSpace, _useBrackets, _useOtherPrintable, _useHighAnsi;
        /// <summary>
        /// _useExcluded removes the characters of _excluded from every group at generation and from
        /// the strength sums. _useSpecified adds the characters of _specified as a group of their
        /// own.
        /// </summary>
        bool _useExcluded, _useSpecified;

        /// <summary>
        /// A group counts as forced only when both its use flag and its force flag are true. Its
        /// Num count then sets how many positions are reserved for it.
        /// </summary>
        bool _forceLowerCase, _forceUpperCase, _forceDigits, _forceOther, _forceSpecified;

        int _numLowerCase, _numUpperCase, _numDigits, _numOther, _numSpecified;

        string _excluded, _specified;

        /// <summary>
        /// _numStored is the user's stored-password count, taken on activation. _numGenerated
        /// counts the passwords stored since then.
        /// </summary>
        int _numStored, _numGenerated;

        /// <summary>
        /// True only while LowerNums runs, so the setters it calls do not resize the length or
        /// start another lowering.
        /// </summary>
        bool _loweringNums;
        /// <summary>
        /// When true, OnGenerate shows the password but does not add it to the user's store.
        /// </summary>
        bool _shouldNotStorePassword;

        /// <summary>
        /// Fixed character groups built once in the constructor. They hold boxed chars, so Contains
        /// and Remove with a char compare by value.
        /// </summary>
        ArrayList _lowercase, _uppercase, _digits, _brackets, _otherPrintable, _highAnsi;

        /// <summary>
        /// Filled by CustomAction. The URL is stored with each generated password and stays null
        /// until CustomAction has run.
        /// </summary>
        string _title;
        string _url;

        /// <summary>
        /// Static routed commands. Their handlers and enabling checks are attached in
        /// RegisterCommands.
        /// </summary>
        public static readonly ICommand GenerateCmd = new RoutedCommand("Generate", typeof(SPwdGen));
        public static readonly ICommand CopyCmd = new RoutedCommand("Copy", typeof(SPwdGen));

        /// <summary>
        /// Builds the groups before InitializeComponent. It then attaches handlers to named XAML
        /// elements, which exist only after InitializeComponent.
        /// </summary>
        public SPwdGen()
        {
            int i;

            _lowercase = new ArrayList();
            for (i = 'a'; i <= 'z'; i++)
                _lowercase.Add((char)i);

            _uppercase = new ArrayList();
            for (i = 'A'; i <= 'Z'; i++)
                _uppercase.Add((char)i);

            _digits = new ArrayList();
            for (i = '0'; i <= '9'; i++)
                _digits.Add((char)i);

            // Eight bracket characters, kept in their own group so the other-printable set can
            // leave them out.
            _brackets = new ArrayList();
            string brackets = "[]{}()<>";
            for (i = 0; i < brackets.Length; i++)
                _brackets.Add(brackets[i]);

            // These four are added one by one in OtherSource through UseDash, UseUnderline, UseDot
            // and UseSpace.
            string exceptionForOtherPrintable = "-_. ";

            // Ends with 21 characters: the 95 codes from space to '~', less 52 letters, 10 digits,
            // 8 brackets and the four characters above.
            _otherPrintable = new ArrayList();
            for (i = ' '; i <= '~'; i++)
            {
                char scanned = (char)i;
                // Letters, digits, brackets and "-_. " are left out because each has its own group
                // or toggle, so combined groups hold no repeats. The set covers space through '~'
                // without them.
                if (!char.IsLetterOrDigit(scanned) && !_brackets.Contains(scanned) && exceptionForOtherPrintable.IndexOf(scanned) == -1)
                    _otherPrintable.Add(scanned);
            }

            // The 96 codes 0xA0 through 0xFF, added as one block by UseHighAnsi.
            _highAnsi = new ArrayList();
            for (i = '\xa0'; i <= '\xff'; i++)
                _highAnsi.Add((char)i);

            InitializeComponent();

            pwdLink.Click += delegate(Object sender, RoutedEventArgs args) { OnPwdLink(); };

            RegisterCommands();

            bralazoLink.Click += delegate(Object sender, RoutedEventArgs args) { OnBralazoLink(); };
        }

        /// <summary>
        /// Opens the page set by policy, or the default page when no policy exists, with the UI
        /// language appended. A neutral culture is turned into a specific one, so a language id for
        /// "fr" yields "?lang=fr-FR".
        /// </summary>
        private void OnBralazoLink()
        {
            CultureInfo ci = new CultureInfo(UnmanagedUtils.InfraGetLangId());
            string bralazoPage = InfraTools.GetPolicy<string>(Constants.UpgradeWebPage, Constants.UpgradeWebPageDefault);
            Process.Start(bralazoPage + string.Format("?lang={0}",
                CultureInfo.CreateSpecificCulture(ci.Name).Name));
        }

        /// <summary>
        /// Limits LoadDefaults to the first activation, so later activations keep the user's
        /// choices.
        /// </summary>
        bool _defaultsLoaded = false;
        /// <summary>
        /// Needs DataContext to be the DataSource and the XAML to be loaded, since it reads the
        /// user and sets the radio button. Length is set first, and each later setter re-runs the
        /// forced-count checks against 20. With these defaults, lower, upper and digits are used
        /// and forced once each, so three of the 20 positions are reserved. Other characters stay
        /// off, so the dash, underline and dot toggles only take effect once UseOther is set.
        /// </summary>
        private void LoadDefaults()
        {
            Password = string.Empty;
            PasswordName = string.Empty;
            PasswordLength = 20;
            ShouldNotStorePassword = false;

            DataSource ds = (DataSource)DataContext;
            // Asks the user object for a usable name, starting from the localized default.
            PasswordName = ds.IdentifiedUser.GetValidGeneratedPasswordName(InfraTools.GetString("SpgMyPassword"));

            IsPasswordComposed = true;
            UseLowerCase = UseUpperCase = UseDigits = true;
            // NumOther and NumSpecified also start at 1. Since ForceOther is set below, switching
            // UseOther on reserves one other character at once.
            NumLowerCase = NumUpperCase = NumDigits = NumOther = NumSpecified = MinNum;
            ForceLowerCase = ForceUpperCase = ForceDigits = ForceOther = true;
            UseDash = UseUnderline = UseDot = true;

            _defaultsLoaded = true;
        }

        #region IPage Members

        public void LinkFired(byte number)
        {
        }

        public bool IsChangePossible(ref object page)
        {
            return true;
        }

        public string GetName()
        {
            return InfraTools.GetString("SpgGeneratorName");
        }

        public string GetDescription()
        {
            return InfraTools.GetString("SpgGeneratorDescription");
        }

        /// <summary>
        /// Returns ten null strings.
        /// </summary>
        public Array GetLinks()
        {
            string[] result = new string[10];
            return result;
        }

        public BitmapSource GetIcon()
        {
            BitmapImage icon = new BitmapImage();
            icon.BeginInit();
            // RelativeOrAbsolute lets the skin path decide how the URI resolves.
            icon.UriSource = new Uri(Skin.GetSkinPath() + "/cstrgen.png", UriKind.RelativeOrAbsolute);
            icon.EndInit();
            return icon;
        }

        public PagePresenter GetPresenter()
        {
            PagePresenter presenter = new PagePresenter();
            presenter.ChildPage = this;
            return presenter;
        }
        #endregion

        #region IControlCenter Members
        /// <summary>
        /// Must run before OnActivated, LoadDefaults or any handler that casts DataContext. It also
        /// subscribes to view resizes so that MaxViewHeight is re-announced.
        /// </summary>
        public void Initialize(DataSource ds)
        {
            DataContext = ds;
            ds.ViewSizeChanged += new SizeChangedEventHandler(OnViewSizeChanged);
        }

        /// <summary>
        /// Measures with no limit, so DesiredSize is what the content asks for rather than the
        /// space it was given. GetMaxWidth does the same for the width.
        /// </summary>
        public virtual double GetMaxHeight()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Height;
        }

        public virtual double GetMaxWidth()
        {
            Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            return DesiredSize.Width;
        }

        public virtual string GetId()
        {
            return "SpgGenerator";
        }
        
        /// <summary>
        /// Rebuilds the host's link list, reads the stored count, resets the count of new passwords
        /// and loads the defaults the first time.
        /// </summary>
        public virtual void OnActivated(IPage lastPage)
        {
            DataSource ds = (DataSource)DataContext;
            try
            {
                ds.Instructions = String.Empty;
                // Each link is written as "/Name|PageId/", separated by carriage returns.
                // Applications is included only when that page will activate. Any exception while
                // building the string is swallowed, and Links then keeps its previous value.
                ds.Links = "/" + ds.GetPage("StartPage").GetName() + "|StartPage/\r\r" +
                    "/" + ds.GetPage("Identity").GetName() + "|Identity/\r" +
                    "/" + (ds.GetPage("Applications").WillActivate() ? ds.GetPage("Applications").GetName() + "|Applications/\r/" : "") +
                    ds.GetPage("Settings").GetName() + "|Settings/\r" +
                    "/" + ds.GetPage("Help").GetName() + "|Help/";
            }
            catch (Exception)
            { }

            // Counts are taken fresh on each activation, so LinkText shows as new only the
            // passwords generated during this visit.
            NumStored = ds.IdentifiedUser.GeneratedPasswords.Count;
            NumGenerated = 0;

            if (!_defaultsLoaded)
                LoadDefaults();

            OnPropertyChanged("IsFullVersion");
        }

        public virtual bool WillActivate()
        {
            return true;
        }

        /// <summary>
        /// Expects "hwnd=" followed by a decimal window handle and ignores any other text. A
        /// non-numeric value throws from Int32.Parse. It reads that window's title and URL and,
        /// when the title is non-empty, turns it into a usable password name.
        /// </summary>
        public virtual void CustomAction(string param)
        {
            if (!param.StartsWith("hwnd="))
                return;

            IntPtr pbBrowserHwnd = new IntPtr(Int32.Parse(param.Substring(5)));

            PbClr pbSolution = new PbClrImpl();

            _title = pbSolution.GetDocumentTitle(pbBrowserHwnd);
            _url = pbSolution.GetUrl(pbBrowserHwnd);

            if (_title.Length > 0)
            {
                DataSource ds = (DataSource)DataContext;
                PasswordName = ds.IdentifiedUser.GetValidGeneratedPasswordName(_title);
            }
        }

        public virtual bool IsAvailable()
        {
            return true;
        }
        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Copies the handler first, so a subscriber removed between the check and the call does
        /// not cause a call through null.
        /// </summary>
        protected void OnPropertyChanged(String name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        /// <summary>
        /// Used by the use toggles and by the excluded and specified text. A non-empty nameForced
        /// means the change can alter a forced count, so the total and the per-group maxima are
        /// re-announced and the length is re-checked. CompoundSource is re-announced every time.
        /// The strength is re-announced only in composed mode, where it depends on the groups.
        /// </summary>
        protected void OnCompoundChanged(string name, string nameForced)
        {
            OnPropertyChanged(name);
            if (nameForced.Length > 0)
            {
                OnPropertyChanged(nameForced);
                OnPropertyChanged("NumForced");
                OnMaxNumChanged();
            }
            OnPropertyChanged("CompoundSource");

            if (IsPasswordComposed)
                ComputeBitStrength();
        }

        /// <summary>
        /// Used by UseOther and each of its sub-toggles. Other characters enter the forced total
        /// whenever UseOther and ForceOther are on, and the change to OtherSource is announced
        /// through OnCompoundChanged.
        /// </summary>
        protected void OnOtherChanged(string name)
        {
            OnPropertyChanged(name);
            OnPropertyChanged("NumForcedOther");
            OnPropertyChanged("NumForced");
            OnMaxNumChanged();
            OnCompoundChanged("OtherSource", string.Empty);
        }

        /// <summary>
        /// Used by the counts and the force toggles. These change forced totals but not which
        /// characters are available, so CompoundSource is not announced.
        /// </summary>
        protected void OnCompoundNumChanged(string name, string nameForced)
        {
            OnPropertyChanged(name);
            if (nameForced.Length > 0)
            {
                OnPropertyChanged(nameForced);
                OnPropertyChanged("NumForced");
                OnMaxNumChanged();
            }
            if (IsPasswordComposed)
                ComputeBitStrength();
        }

        /// <summary>
        /// When the forced total exceeds the length, the length grows to fit, capped at 100. Counts
        /// are lowered first only when the total is above 100, and then by the excess over 100.
        /// Example: length 20 with forced counts raised to 22 gives LowerNums(-78), which does
        /// nothing, and then length 22. The guard skips all of this while LowerNums is running.
        /// </summary>
        protected void OnMaxNumChanged()
        {
            ComputeMaxNums();
            if (NumForced > PasswordLength && !_loweringNums)
            {
                int length = Math.Min(NumForced, MaxPasswordLength);
                LowerNums(NumForced - MaxPasswordLength);
                PasswordLength = length;
            }
        }

       

        /// <summary>
        /// Only raises change notices. The strength values are computed in their getters when
        /// bindings read them.
        /// </summary>
        private void ComputeBitStrength()
        {
            OnPropertyChanged("BitStrength");
            OnPropertyChanged("SayStrength");
            OnPropertyChanged("PercentageStrength");
            OnPropertyChanged("FriendlyStrength");
            OnPropertyChanged("StrengthBorderWidth");
            OnPropertyChanged("StrengthGradientEndPoint");
        }

        /// <summary>
        /// The maxima depend on the length and on the forced total, so any change to either
        /// re-announces all five.
        /// </summary>
        private void ComputeMaxNums()
        {
            OnPropertyChanged("MaxNumLowerCase");
            OnPropertyChanged("MaxNumUpperCase");
            OnPropertyChanged("MaxNumDigits");
            OnPropertyChanged("MaxNumOther");
            OnPropertyChanged("MaxNumSpecified");
        }

        /// <summary>
        /// Lowers the forced counts, the largest first, until their total has dropped by difference.
        /// </summary>
        /// <param name="difference">By how much should we try to lower?</param>
        private void LowerNums(int difference)
        {
            // Set so that the count setters called below, which end in OnMaxNumChanged, neither
            // resize the length nor start another lowering.
            _loweringNums = true;
            for (; difference > 0; difference--)
            {
                string longestProp = String.Empty;
                string[] categories = new string[] { "LowerCase", "UpperCase", "Digits", "Other", "Specified" };
                int longestLength = 0;
                foreach (string category in categories)
                {
                    string propLength = "Num" + category;
                    string propForced = "NumForced" + category;
                    // Reads the properties by name through reflection, so renaming a Num or
                    // NumForced property breaks this loop at run time, not at compile time.
                    int valueLength = (int)GetType().GetProperty(propLength).GetValue(this, null);
                    int valueForced = (int)GetType().GetProperty(propForced).GetValue(this, null);
                    // Only a group whose count equals its forced count, meaning it is used and
                    // forced, and whose count is positive, is a candidate. The strict ">" sends
                    // ties to the earlier category in the list. Example: lower 3, upper 3 and
                    // digits 1, all forced, with difference 2. The first pass lowers lowercase to
                    // 2, the second lowers uppercase to 2.
                    if (valueLength == valueForced && valueLength > longestLength)
                    {
                        longestLength = valueLength;
                        longestProp = propLength;
                    }
                }
                // Goes through the public setter, so notifications and the strength update follow
                // each single step.
                GetType().GetProperty(longestProp).SetValue(this, longestLength - 1, null);
            }
            _loweringNums = false;
        }



        /// <summary>
        /// Height left for the scrolling part: the view height less the fixed rows of mainGrid and
        /// a 10-unit margin. It is unbounded until Initialize sets the DataContext.
        /// </summary>
        public double MaxViewHeight
        {
            get
            {
                DataSource ds = (DataSource)DataContext;
                if (ds == null)
                    return double.PositiveInfinity;
                return ds.ViewSize.Height - InfraTools.GetFixedGridHeight(this.mainGrid) - 10;
            }
        }

        #region Password Tab

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value;
                OnPropertyChanged("Password");
            }
        }

        /// <summary>
        /// Shortening below the forced total lowers the largest forced counts by the shortfall. For
        /// example, setting the length to 2 with three forced counts of 1 lowers the lowercase
        /// count to 0. OnMaxNumChanged then re-announces the per-group maxima, which depend on the
        /// length.
        /// </summary>
        public int PasswordLength
        {
            get { return _passwordLength; }
            set
            {
                _passwordLength = value;
                OnPropertyChanged("PasswordLength");
                ComputeBitStrength();
                if (NumForced > PasswordLength && !_loweringNums)
                    LowerNums(NumForced - PasswordLength);
                OnMaxNumChanged();
            }
        }

        /// <summary>
        /// The setter does not check either bound. OnMaxNumChanged uses the upper one.
        /// </summary>
        public int MaxPasswordLength
        {
            get
            {
                return 100;
            }
        }
        
        public int MinPasswordLength
        {
            get
            {
                return 8;
            }
        }

        public bool ShouldNotStorePassword
        {
            get { return _shouldNotStorePassword; }
            set
            {
                _shouldNotStorePassword = value;
                OnPropertyChanged("ShouldNotStorePassword");
            }
        }
 
        /// <summary>
        /// In composed mode, adds log2 of the group size for each position. Free positions use the
        /// compound group, forced ones their own group, and each group is counted without excluded
        /// characters. Defaults: 17 × log2 62 ≈ 101.2, plus 2 × log2 26 ≈ 9.4 and log2 10 ≈ 3.3,
        /// for 113.9, truncated to 113. Otherwise each character counts 4 bits, log2 of 16
        /// hexadecimal symbols.
        /// </summary>
        public int BitStrength
        {
            get
            {
                int bitStrength = 0;
                if (IsPasswordComposed)
                {
                    double bits = (PasswordLength - NumForced) * GetBitsForSource(CompoundSource);
                    bits += NumForcedLowerCase * GetBitsForSource(_lowercase);
                    bits += NumForcedUpperCase * GetBitsForSource(_uppercase);
                    bits += NumForcedDigits * GetBitsForSource(_digits);
                    bits += NumForcedOther * GetBitsForSource(OtherSource);
                    bits += NumForcedSpecified * GetBitsForSource(SpecifiedSource);
                    bitStrength = (int)bits;
                }
                else
                {
                    bitStrength = PasswordLength * 4;
                }

                return bitStrength;
            }
        }

        /// <summary>
        /// A count of 0 gives negative infinity, which Math.Max turns into 0 bits.
        /// </summary>
        private double GetBitsForSource(ArrayList source)
        {
            return Math.Max(0, Math.Log(GetCountWithExcluded(source), 2));
        }

        /// <summary>
        /// Subtracts one for each character of Excluded found in the source, so a character listed
        /// twice in Excluded is subtracted twice.
        /// </summary>
        private int GetCountWithExcluded(ArrayList source)
        {
            int numToSubtract = 0;
            if (UseExcluded)
            {
                foreach (char c in this.Excluded)
                    if (source.Contains(c))
                        numToSubtract++;
            }
            return source.Count - numToSubtract; //allow source.Count be zero - the bits counted from empty source will become zero
        }

        /// <summary>
        /// Below 64 bits is very weak, below 80 weak, below 112 medium, below 128 strong, and
        /// anything else very strong. The default of 113 reads as strong.
        /// </summary>
        public string SayStrength
        {
            get
            {
                if (BitStrength < LowStrength)
                    return InfraTools.GetString("SpgVeryWeak");
                else if (BitStrength < MediumStrength)
                    return InfraTools.GetString("SpgWeak");
                else if (BitStrength < HighStrength)
                    return InfraTools.GetString("SpgMedium");
                else if (BitStrength < VeryHighStrength)
                    return InfraTools.GetString("SpgStrong");
                return InfraTools.GetString("SpgVeryStrong");
            }
        }
        public string FriendlyStrength
        {
            get
            {
                return string.Format(InfraTools.GetString("SpgFriendlyStrength"), BitStrength, SayStrength);
            }
        }
        /// <summary>
        /// Rises steeply toward 1 at 128 bits: 113 bits gives (113/128)^2.8 ≈ 0.705. Above 128 bits
        /// it exceeds 1, and the two properties below clamp it.
        /// </summary>
        public double RatioStrength
        {
            get
            {
                return Math.Pow((double)BitStrength / VeryHighStrength, 2.8);
            }
        }
        /// <summary>
        /// Fills the meter in proportion, less 2 units and never negative. A ratio of 0.705 on a
        /// 200-unit border gives 139 units.
        /// </summary>
        public double StrengthBorderWidth
        {
            get
            {
                return Math.Max(0, borderStrength.Width * Math.Min(1.0, RatioStrength) - 2);
            }
        }
        /// <summary>
        /// The reciprocal of the clamped ratio, truncated. A ratio of 0.705 gives 1.42 and so
        /// "1,0", and a ratio of 0.25 gives "4,0".
        /// </summary>
        public string StrengthGradientEndPoint
        {
            get
            {
                return ((int)(1 / Math.Min(1.0, RatioStrength))).ToString() + ",0";
            }
        }
        /// <summary>
        /// Thresholds read by SayStrength. VeryHighStrength is also the full point of
        /// RatioStrength.
        /// </summary>
        public int LowStrength
        {
            get
            {
                return 64;
            }
        }
        public int MediumStrength
        {
            get
            {
                return 80;
            }
        }
        public int HighStrength
        {
            get
            {
                return 112;
            }
        }
        public int VeryHighStrength
        {
            get
            {
                return 128;
            }
        }

        public string PasswordName
        {
            get { return _passwordName; }
            set
            {
                _passwordName = value;
                OnPropertyChanged("PasswordName");
            }
        }

        /// <summary>
        /// Reads false while the radio button does not exist yet. The setter assumes it exists.
        /// </summary>
        public bool IsPasswordComposed
        {
            get { return radioComposed == null ? false : radioComposed.IsChecked == true; }
            set { radioComposed.IsChecked = value; }
        }

        public bool IsPasswordHexadecimal
        {
            get { return radioHexa == null ? false : radioHexa.IsChecked == true; }
            set { radioHexa.IsChecked = value; }
        }

        public int NumStored
        {
            get { return _numStored; }
            set
            {
                _numStored = value;
                OnPropertyChanged("NumStored");
                OnPropertyChanged("LinkText");
            }
        }

        public int NumGenerated
        {
            get { return _numGenerated; }
            set
            {
                _numGenerated = value;
                OnPropertyChanged("NumGenerated");
                OnPropertyChanged("LinkText");
            }
        }

        /// <summary>
        /// Adds the count of new passwords only once something has been generated during this
        /// visit.
        /// </summary>
        public string LinkText
        {
            get
            {
                if (NumGenerated > 0)
                    return string.Format(InfraTools.GetString("SpgLinkStoredPlusNew"), NumStored, NumGenerated);
                else
                    return string.Format(InfraTools.GetString("SpgLinkStored"), NumStored);
            }
        }

        #endregion


        #region Compound Source

        public bool UseLowerCase
        {
            get { return _useLowerCase; }
            set
            {
                _useLowerCase = value;
                OnCompoundChanged("UseLowerCase", "NumForcedLowerCase");
            }
        }
        public bool UseUpperCase
        {
            get { return _useUpperCase; }
            set
            {
                _useUpperCase = value;
                OnCompoundChanged("UseUpperCase", "NumForcedUpperCase");
            }
        }
        public bool UseDigits
        {
            get { return _useDigits; }
            set
            {
                _useDigits = value;
                OnCompoundChanged("UseDigits", "NumForcedDigits");
            }
        }
        public bool UseOther
        {
            get { return _useOther; }
            set
            {
                _useOther = value;
                OnOtherChanged("UseOther");
                // Other characters are on, but every sub-toggle is off, so the details expander is
                // opened.
                if (value == true && OtherSource.Count == 0)
                    expDetails.IsExpanded = true;
            }
        }
        public bool UseDash
        {
            get { return _useDash; }
            set
            {
                _useDash = value;
                OnOtherChanged("UseDash");
            }
        }
        public bool UseUnderline
        {
            get { return _useUnderline; }
            set
            {
                _useUnderline = value;
                OnOtherChanged("UseUnderline");
            }
        }
        public bool UseDot
        {
            get { return _useDot; }
            set
            {
                _useDot = value;
                OnOtherChanged("UseDot");
            }
        }
        public bool UseSpace
        {
            get { return _useSpace; }
            set
            {
                _useSpace = value;
                OnOtherChanged("UseSpace");
            }
        }
        public bool UseBrackets
        {
            get { return _useBrackets; }
            set
            {
                _useBrackets = value;
                OnOtherChanged("UseBrackets");
            }
        }
        public bool UseOtherPrintable
        {
            get { return _useOtherPrintable; }
            set
            {
                _useOtherPrintable = value;
                OnOtherChanged("UseOtherPrintable");
            }
        }
        public bool UseHighAnsi
        {
            get { return _useHighAnsi; }
            set
            {
                _useHighAnsi = value;
                OnOtherChanged("UseHighAnsi");
            }
        }
        /// <summary>
        /// Exclusions change group sizes but no forced count, so no forced name is passed.
        /// </summary>
        public bool UseExcluded
        {
            get { return _useExcluded; }
            set
            {
                _useExcluded = value;
                OnCompoundChanged("UseExcluded", string.Empty);
            }
        }
        public bool UseSpecified
        {
            get { return _useSpecified; }
            set
            {
                _useSpecified = value;
                OnCompoundChanged("UseSpecified", "NumForcedSpecified");
            }
        }

        #endregion

        #region Compound Number
        public int NumLowerCase
        {
            get { return _numLowerCase; }
            set
            {
                _numLowerCase = value;
                OnCompoundNumChanged("NumLowerCase", "NumForcedLowerCase");
            }
        }

        public int NumUpperCase
        {
            get { return _numUpperCase; }
            set
            {
                _numUpperCase = value;
                OnCompoundNumChanged("NumUpperCase", "NumForcedUpperCase");
            }
        }

        public int NumDigits
        {
            get { return _numDigits; }
            set
            {
                _numDigits = value;
                OnCompoundNumChanged("NumDigits", "NumForcedDigits");
            }
        }

        public int NumOther
        {
            get { return _numOther; }
            set
            {
                _numOther = value;
                OnCompoundNumChanged("NumOther", "NumForcedOther");
            }
        }

        public int NumSpecified
        {
            get { return _numSpecified; }
            set
            {
                _numSpecified = value;
                OnCompoundNumChanged("NumSpecified", "NumForcedSpecified");
            }
        }
        
        /// <summary>
        /// Largest value the count can take with the rest of the forced total unchanged. Length 20,
        /// forced total 3 and NumLowerCase 1 give 18. A count is part of NumForced only while its
        /// group is forced.
        /// </summary>
        public int MaxNumLowerCase { get { return PasswordLength - NumForced + NumLowerCase; } }
        public int MaxNumUpperCase { get { return PasswordLength - NumForced + NumUpperCase; } }
        public int MaxNumDigits { get { return PasswordLength - NumForced + NumDigits; } }
        public int MaxNumOther { get { return PasswordLength - NumForced + NumOther; } }
        public int MaxNumSpecified { get { return PasswordLength - NumForced + NumSpecified; } }
        /// <summary>
        /// Starting value for all five counts in LoadDefaults.
        /// </summary>
        public int MinNum { get { return 1; } }

        public bool ForceLowerCase
        {
            get { return _forceLowerCase; }
            set
            {
                _forceLowerCase = value;
                OnCompoundNumChanged("ForceLowerCase", "NumForcedLowerCase");
            }
        }

        public bool ForceUpperCase
        {
            get { return _forceUpperCase; }
            set
            {
                _forceUpperCase = value;
                OnCompoundNumChanged("ForceUpperCase", "NumForcedUpperCase");
            }
        }
        
        public bool ForceDigits
        {
            get { return _forceDigits; }
            set
            {
                _forceDigits = value;
                OnCompoundNumChanged("ForceDigits", "NumForcedDigits");
            }
        }

        public bool ForceOther
        {
            get { return _forceOther; }
            set
            {
                _forceOther = value;
                OnCompoundNumChanged("ForceOther", "NumForcedOther");
            }
        }
        
        public bool ForceSpecified
        {
            get { return _forceSpecified; }
            set
            {
                _forceSpecified = value;
                OnCompoundNumChanged("ForceSpecified", "NumForcedSpecified");
            }
        }
        
        /// <summary>
        /// A group adds to the forced total only when it is both used and forced. Its count is kept
        /// either way.
        /// </summary>
        public int NumForcedLowerCase
        {
            get
            {
                if (!UseLowerCase || !ForceLowerCase)
                    return 0;
                return NumLowerCase;
            }
        }
        
        public int NumForcedUpperCase
        {
            get
            {
                if (!UseUpperCase || !ForceUpperCase)
                    return 0;
                return NumUpperCase;
            }
        }

        public int NumForcedDigits
        {
            get
            {
                if (!UseDigits || !ForceDigits)
                    return 0;
                return NumDigits;
            }
        }

        public int NumForcedOther
        {
            get
            {
                if (!UseOther || !ForceOther)
                    return 0;
                return NumOther;
            }
        }
        
        public int NumForcedSpecified
        {
            get
            {
                if (!UseSpecified || !ForceSpecified)
                    return 0;
                return NumSpecified;
            }
        }

        /// <summary>
        /// Sum of the five forced counts. OnGenerate reserves this many positions, and BitStrength
        /// treats the rest as free.
        /// </summary>
        public int NumForced
        {
            get
            {
                return NumForcedLowerCase + NumForcedUpperCase + NumForcedDigits + NumForcedOther + NumForcedSpecified;
            }
        }

        #endregion

        #region Excluded & Specified Source

        /// <summary>
        /// Null reads as an empty string, so callers can iterate without a null check.
        /// </summary>
        public string Excluded
        {
            get { return _excluded == null ? "" : _excluded; }
            set
            {
                _excluded = value;
                OnCompoundChanged("Excluded", string.Empty);
            }
        }
        
        /// <summary>
        /// Built fresh on each read from the sub-toggles and empty while UseOther is off. It holds
        /// at most 4 + 8 + 21 + 96 = 129 characters.
        /// </summary>
        public ArrayList OtherSource
        {
            get
            {
                ArrayList source = new ArrayList();
                if (UseOther)
                {
                    if (UseDash) source.Add('-');
                    if (UseUnderline) source.Add('_');
                    if (UseDot) source.Add('.');
                    if (UseSpace) source.Add(' ');
                    if (UseBrackets) source.AddRange(_brackets);
                    if (UseOtherPrintable) source.AddRange(_otherPrintable);
                    if (UseHighAnsi) source.AddRange(_highAnsi);
                }
                return source;
            }
        }
       
        /// <summary>
        /// Announces SpecifiedSource itself, because OnCompoundChanged announces only
        /// CompoundSource.
        /// </summary>
        public string Specified
        {
            get { return _specified == null ? "" : _specified; }
            set
            {
                _specified = value;
                OnPropertyChanged("SpecifiedSource");
                OnCompoundChanged("Specified", "NumForcedSpecified");
            }
        }

        /// <summary>
        /// One entry for each character of Specified, with repeats kept.
        /// </summary>
        public ArrayList SpecifiedSource
        {
            get
            {
                ArrayList source = new ArrayList();
                foreach (char ch in Specified)
                    source.Add(ch);
                return source;
            }
        }
        #endregion

        #region Password Generation
        /// <summary>
        /// Rebuilt on each read. Specified characters are added as typed, so a repeat, or a
        /// character another used group already holds, appears twice and is drawn twice as often in
        /// free positions.
        /// </summary>
        public ArrayList CompoundSource
        {
            get
            {
                ArrayList source = new ArrayList();
                if (UseLowerCase)
                    source.AddRange(_lowercase);
                if (UseUpperCase)
                    source.AddRange(_uppercase);
                if (UseDigits)
                    source.AddRange(_digits);
                if (UseOther)
                    source.AddRange(OtherSource);
                if (UseSpecified)
                    source.AddRange(SpecifiedSource);

                return source;
            }
        }

        /// <summary>
        /// Marks which group supplies each position: free positions draw from the whole source, the
        /// others from their own group.
        /// </summary>
        enum ForceType
        {
            NoForce,
            LowerCase,
            UpperCase,
            Digit,
            Other,
            Specified
        }

        /// <summary>
        /// Ties each command to its handler and to the check that enables it.
        /// </summary>
        void RegisterCommands()
        {
            this.CommandBindings.Add(new CommandBinding(GenerateCmd, OnGenerate, CanGenerate));
            this.CommandBindings.Add(new CommandBinding(CopyCmd, OnCopy, CanCopy));
        }

        /// <summary>
        /// Checks run in order: the name, then an empty specified or excluded field when that
        /// option is on. Each failure focuses the field concerned and stops.
        /// </summary>
        private void OnGenerate(object sender, RoutedEventArgs e)
        {
            if (!ValidatePasswordName())
            {
                textPwdName.Focus();
                return;
            }

            if (UseSpecified && Specified.Length == 0)
            {
                MessageBox.Show(InfraTools.GetString("SpgNoSpecifiedSource"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                textSpecify.Focus();
                return;
            }
            if (UseExcluded && Excluded.Length == 0)
            {
                MessageBox.Show(InfraTools.GetString("SpgNoExcludedSource"), InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                textExclude.Focus();
                return;
            }

            int passwordLength = PasswordLength;
            char[] passwordChars = new char[passwordLength];

            // Four random bytes, drawn afresh for each position, pick that position's character. A
            // separate set of bytes below places the forced characters.
            RNGCryptoServiceProvider rndGen = new RNGCryptoServiceProvider();
            byte[] rndBytes = new byte[4];

            // Every position starts free, and DistributeForced marks the reserved ones.
            ForceType[] forceArray = new ForceType[passwordLength];
            int i;
            for (i = 0; i < passwordLength; i++)
                forceArray[i] = ForceType.NoForce;

            ArrayList totalSource = new ArrayList();
            // Composed mode gives each forced position one byte. Uppercase comes first, then
            // lowercase, digits, other and specified, each taking the next byte. DistributeForced
            // throws when no free position is left, so the forced total must not exceed the
            // length.
            if (IsPasswordComposed)
            {
                totalSource = CompoundSource;
                int numForced = NumForced;
                if (numForced > 0)
                {
                    // DistributeForced redraws from rndGen when one of these bytes would make some
                    // positions more likely.
                    byte[] forcedBytes = new byte[numForced];
                    rndGen.GetBytes(forcedBytes);
                    int indexOfRandom = 0;
                    for (i = 0; i < NumForcedUpperCase; i++, indexOfRandom++)
                        DistributeForced(ref forceArray, ForceType.UpperCase, forcedBytes[indexOfRandom], rndGen);
                    for (i = 0; i < NumForcedLowerCase; i++, indexOfRandom++)
                        DistributeForced(ref forceArray, ForceType.LowerCase, forcedBytes[indexOfRandom], rndGen);
                    for (i = 0; i < NumForcedDigits; i++, indexOfRandom++)
                        DistributeForced(ref forceArray, ForceType.Digit, forcedBytes[indexOfRandom], rndGen);
                    for (i = 0; i < NumForcedOther; i++, indexOfRandom++)
                        DistributeForced(ref forceArray, ForceType.Other, forcedBytes[indexOfRandom], rndGen);
                    for (i = 0; i < NumForcedSpecified; i++, indexOfRandom++)
                        DistributeForced(ref forceArray, ForceType.Specified, forcedBytes[indexOfRandom], rndGen);
                }
            }
            else if (IsPasswordHexadecimal)
            {
                // Hexadecimal mode uses 0–9 and A–F, 16 characters, with no forced positions and
                // no exclusions. With neither mode selected, totalSource stays empty and the loop
                // stops at the first position with the no-source message.
                totalSource.AddRange(_digits);
                for (char currentChar = 'A'; currentChar <= 'F'; currentChar++)
                    totalSource.Add(currentChar);
            }

            // For each position, picks the group named in forceArray, removes excluded characters
            // in composed mode, then draws one character.
            for (i = 0; i < passwordLength; i++)
            {
                ArrayList source = null;

                switch (forceArray[i])
                {
                    case ForceType.NoForce:
                        source = totalSource;
                        break;
                    case ForceType.LowerCase:
                        source = _lowercase;
                        break;
                    case ForceType.UpperCase:
                        source = _uppercase;
                        break;
                    case ForceType.Digit:
                        source = _digits;
                        break;
                    case ForceType.Other:
                        source = OtherSource;
                        break;
                    case ForceType.Specified:
                        source = SpecifiedSource;
                        break;
                }

                ArrayList neutralized;
                // Works on a copy so the fixed groups keep their characters. Remove drops one
                // matching entry for each listed character, so a character repeated in a group
                // loses one copy for each time it appears in Excluded.
                if (IsPasswordComposed && UseExcluded)
                {
                    neutralized = new ArrayList(source);
                    foreach (char exc in Excluded)
                        if (neutralized.Contains(exc))
                            neutralized.Remove(exc);
                }
                else neutralized = source;

                // A group emptied by exclusions, or an empty source, ends generation before
                // Password is set. Focus goes to the exclusion field.
                if (neutralized.Count == 0)
                {
                    MessageBox.Show(String.Format("{0}\r\n{1}",
                        InfraTools.GetString("SpgNoSourceLine1"), InfraTools.GetString("SpgNoSourceLine2")),
                        InfraTools.GetString("Caption"), MessageBoxButton.OK, MessageBoxImage.Error);
                    textExclude.Focus();
                    rndGen.Dispose();
                    return;
                }

                // The four bytes give a number from 0 to int.MaxValue, drawn again while it lies at or
                // above the largest multiple of the group size, so every character of the group is
                // equally likely. The number is then reduced modulo the group size: in hexadecimal
                // mode 183 gives 183 % 16 = 7, the character '7'.
                int rnd;
                do
                {
                    rndGen.GetBytes(rndBytes);
                    rnd = BitConverter.ToInt32(rndBytes, 0) & int.MaxValue;
                } while (rnd >= int.MaxValue - int.MaxValue % neutralized.Count);
                passwordChars[i] = (char)
                    (neutralized[rnd % neutralized.Count]);
            }
            rndGen.Dispose();

            // The string is built only after every position has been filled, so a stopped run
            // leaves Password unchanged.
            string password = String.Empty;
            for (i = 0; i < passwordLength; i++)
                password += passwordChars[i];

            Password = password;
            
            // Stores the name, the password, the current time and the URL from CustomAction, then
            // runs auto-export when the data source allows it. The name is then replaced by what
            // GetValidGeneratedPasswordName returns for it, and the next run starts from that
            // name.
            if (!ShouldNotStorePassword)
            {
                //Store password
                DataSource ds = (DataSource)DataContext;
                ds.IdentifiedUser.AddGeneratedPassword(new GeneratedPassword(PasswordName, Password, DateTime.Now, _url));
                if (ds.CanAutoExportUser())
                    ds.OnAutoExportUser(null, null);
                // Counts stored passwords only, and LinkText re-reads it.
                NumGenerated++;
                PasswordName = ds.IdentifiedUser.GetValidGeneratedPasswordName(PasswordName);
            }
        }

        /// <summary>
        /// Distribute forced characters
        /// </summary>
        /// <param name="forceArray"></param>
        /// <param name="forceType"></param>
        /// <param name="rndIndex">Value from current position in forcedBytes - each case of same forceType, the rndIndex should be different.</param>
        /// <param name="rndGen">Draws a new byte when rndIndex would favour some positions.</param>
        private void DistributeForced(ref ForceType[] forceArray, ForceType forceType, int rndIndex, RNGCryptoServiceProvider rndGen)
        {
            // Collects the indexes still free, so each forced character takes a new position and
            // no earlier mark is overwritten.
            ArrayList unforcedOpportunities = new ArrayList();
            for (int i = 0; i < forceArray.Length; i++)
            {
                if (forceArray[i] == ForceType.NoForce)
                    unforcedOpportunities.Add(i);
            }

            // Reached only when more forced characters are placed than the password has positions.
            if (unforcedOpportunities.Count == 0)
                throw new Exception("bad-call-to-DistributeForced");

            // rndIndex comes from a byte, 0–255, drawn again while it lies at or above the largest
            // multiple of the free positions, so each free position is equally likely. It is then
            // reduced onto the free positions: with 20, 203 picks the fourth one (203 % 20 = 3).
            byte[] redraw = new byte[1];
            while (rndIndex >= 256 - 256 % unforcedOpportunities.Count)
            {
                rndGen.GetBytes(redraw);
                rndIndex = redraw[0];
            }
            rndIndex %= unforcedOpportunities.Count;
            forceArray[(int)unforcedOpportunities[rndIndex]] = forceType;
        }

        /// <summary>
        /// Composed mode needs at least one group on, and other or specified characters only count
        /// when non-empty. Exclusions are not checked here, and OnGenerate reports a group they
        /// empty. Any non-composed mode is always enabled. An exception leaves CanExecute at its
        /// default, false.
        /// </summary>
        private void CanGenerate(object sender, CanExecuteRoutedEventArgs e)
        {
            try
            {
                e.CanExecute =
                    IsPasswordComposed
                    ? (UseLowerCase || UseUpperCase || UseDigits || (UseOther && OtherSource.Count > 0) || (UseSpecified && Specified.Length > 0))
                    : true;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Asks the user object for a valid form of the name. If it differs, a Yes/No box offers
        /// it: Yes adopts it, No stops generation.
        /// </summary>
        private bool ValidatePasswordName()
        {
            DataSource ds = (DataSource)DataContext;
            string validPwdName = ds.IdentifiedUser.GetValidGeneratedPasswordName(PasswordName);
            if (validPwdName != PasswordName)
            {
                MessageBoxResult result = MessageBox.Show(InfraTools.GetString("SpgAcceptAnotherNameLine1") + "\r\n" +
                    String.Format(InfraTools.GetString("SpgAcceptAnotherNameLine2"), validPwdName), InfraTools.GetString("Caption"),
                    MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.Yes)
                    PasswordName = validPwdName;
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Puts the password on the clipboard as text.
        /// </summary>
        private void OnCopy(object sender, RoutedEventArgs e)
        {
            Clipboard.SetData(DataFormats.Text, Password);
        }
        private void CanCopy(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Password != null && Password.Length > 0;
        }
        #endregion

        /// <summary>
        /// The radio buttons change without going through the property setters, so their notices
        /// and the strength update are raised here.
        /// </summary>
        private void RadioBtnChange(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged("IsPasswordComposed");
            OnPropertyChanged("IsPasswordHexadecimal");
            ComputeBitStrength();
        }

        /// <summary>
        /// Switches the host to the stored-passwords page by its id.
        /// </summary>
        private void OnPwdLink()
        {
            DataSource ds = (DataSource)DataContext;
            ds.CurrentPage = ds.GetPage("SpgPasswords");
        }

        /// <summary>
        /// MaxViewHeight depends on the layout of mainGrid, so it is re-announced once the control
        /// has loaded and again after every view resize.
        /// </summary>
        private void OnLoaded(object sender, EventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }
        
        void OnViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            OnPropertyChanged("MaxViewHeight");
        }

        /// <summary>
        /// Moves focus to FocusHelperButton on every change of visibility.
        /// </summary>
        void OnVisibilityChange(object sender, DependencyPropertyChangedEventArgs e)
        {
            FocusHelper.Focus(FocusHelperButton);
        }

    }
}
