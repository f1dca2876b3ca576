/*
 * Checks and stores per-product licence keys for a CRM organisation. On construction it counts the
 * enabled CRM users, subtracts excluded accounts, and fills the product list from the host's init
 * parameters. Picking a product clears the key fields and loads that product's stored licence
 * record. Assigning StrKey decodes either an expiry date or a licensed-user count from the key.
 * The create command checks the key through LicenseHelper, then creates or updates the licence
 * record through the shared Service client, with ShowBusyIndicator raised before service calls and
 * cleared in their callbacks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ServiceModel;
using System.Linq.Expressions;
using EditableGridSettings.Configurations;
using Licensing;
using SilverlightCRMHelper;
using SilverlightCRMHelper.Model;
using AttributeCollection = SilverlightCRMHelper.Model.AttributeCollection;


namespace Licensing.ViewModels
{
    public class LicensingViewModel : BaseViewModel
    {
        #region Variables

        /// <summary>
        /// Enabled CRM users left after the exclusions in retrieveUsersCallBack. getRecordsCallBack
        /// compares it with the stored licensed-user count.
        /// </summary>
        private int _licensedUsersCount;
        private string _selectedProduct;
        /// <summary>
        /// Licensed-user count. GetUsers decodes it from a full key, getRecordsCallBack then
        /// replaces it with the stored record's value, and it is saved back with the licence
        /// record.
        /// </summary>
        private int usersCount;
        private string _isTrial;
        /// <summary>
        /// Text that GetDate decodes from a trial key; it is the part that follows the organisation
        /// name.
        /// </summary>
        private string _licProd;
        private DateTime? _date;
        private OrganizationServiceClient _service;
        private ObservableCollection<string> _installedProducts;
        private string _strKey;
        /// <summary>
        /// Organisation name. GetDate skips this many leading decoded characters, and CheckLicense
        /// joins it directly in front of the product name.
        /// </summary>
        private string strORG;
        private bool _showBusyIndicator;

        #endregion

        #region Properties

        public string LicProd
        {
            get
            {
                return _licProd;
            }
            set
            {
                _licProd = value;
                OnPropertyChanged(() => this.LicProd);
            }
        }

        public string IsTrial
        {
            get { return _isTrial; }
            set
            {
                _isTrial = value;
                OnPropertyChanged(() => this.IsTrial);
            }
        }

        /// <summary>
        /// Expiry date decoded from a trial key. It is null after a product change until a trial
        /// key is loaded.
        /// </summary>
        public DateTime? Date
        {
            get { return _date; }
            set
            {
                _date = value;
                OnPropertyChanged(() => this.Date);
            }
        }

        public int UsersCount
        {
            get { return this.usersCount; }
            set
            {
                this.usersCount = value;
                OnPropertyChanged(() => this.UsersCount);
            }
        }

        public string StrORG
        {
            get { return this.strORG; }
            set
            {
                this.strORG = value;
                OnPropertyChanged(() => this.StrORG);
            }
        }

        // Stores the CRM User Count.
        private int _crmUserCount = 0;

        /// <summary>
        /// Constructor for the view model
        /// </summary>
        public LicensingViewModel()
        {
            ShowBusyIndicator = true;
            // Passes the setter's check only because _crmUserCount is still 0 here; a negative
            // value would throw.
            LicensedUsersCount = 0;
            InstalledProducts = new ObservableCollection<string>();
            StrORG = ServerUtility.OrganizationName;

            // Fetches enabled users only (isdisabled equal to false) with all columns, so the
            // callback can read fullname, caltype and accessmode.
            QueryExpression query = new QueryExpression
            {
                ColumnSet = new ColumnSet { AllColumns = true },
                EntityName = "systemuser",
                Criteria = new FilterExpression
                {
                    Conditions = new ObservableCollection<ConditionExpression>
                    {
                        new ConditionExpression
                        {
                            AttributeName = "isdisabled",
                            Operator = ConditionOperator.Equal,
                            Values = new ObservableCollection<object>{false}
                        }
                    }
                }
            };

            // Runs asynchronously. retrieveUsersCallBack receives the result and also fills
            // InstalledProducts and SelectedProduct, which clears the busy indicator set above.
            CrmHelper.RetrieveMultiple(this.Service, query, retrieveUsersCallBack);
        }

        /// <summary>
        /// SOAP endpoint to retrieve/store license information
        /// </summary>
        public OrganizationServiceClient Service
        {
            get
            {
                // Built on first access and reused for the user query, the licence queries, and
                // the create and update calls in this view model.
                if (this._service == null)
                {
                    this._service = SilverlightUtility.GetSoapService();
                }
                return this._service;
            }
            set
            {
                this._service = value;
            }
        }

        public int LicensedUsersCount
        {
            get
            {
                return this._licensedUsersCount;
            }
            set // Prevents Invalid Users Arguments
            {
                // Accepts only values at or above _crmUserCount that are not negative; anything
                // else throws and keeps the old value. Example: with _crmUserCount 8, assigning 7
                // throws and assigning 8 or more is stored.
                if (value >= _crmUserCount && value > -1)
                {
                    this._licensedUsersCount = value;
                    OnPropertyChanged(() => this.LicensedUsersCount);
                }
                // Raise an exception indicating the user count is less.
                else
                    throw new Exception("User Count Should be Greater than " + _crmUserCount);
            }
        }


        public bool ShowBusyIndicator
        {
            get { return this._showBusyIndicator; }
            set
            {
                this._showBusyIndicator = value;
                OnPropertyChanged(() => this.ShowBusyIndicator);

            }
        }

      
        public ObservableCollection<string> InstalledProducts
        {
            get { return _installedProducts; }
            set
            {
                _installedProducts = value;
                OnPropertyChanged(() => this.InstalledProducts);
            }
        }

        public string StrKey
        {
            get
            {
                return _strKey;
            }
            set
            {
                _strKey = value;

                // A key longer than 14 characters is a trial key carrying a date. A non-empty key
                // of 14 or fewer characters is a full key carrying a user count. An empty key, as
                // SetLicenseKey assigns, skips both branches and leaves IsTrial, Date and
                // UsersCount as they were.
                if (StrKey.Length > 14)
                {
                    IsTrial = "Trial";
                    GetDate();
                }
                else
                    if (StrKey != null)
                        if (StrKey != string.Empty)
                        {
                            IsTrial = "Full";
                            GetUsers();
                        }
                // Raised after decoding, so listeners that react to the new key already see the
                // derived IsTrial, Date, LicProd or UsersCount.
                OnPropertyChanged(() => this.StrKey);
            }
        }

        public string SelectedProduct
        {
            get { return _selectedProduct; }
            set
            {
                _selectedProduct = value;
                OnPropertyChanged(() => this.SelectedProduct);
            }
        }

        #endregion

       
        # region Do Work

        private void SetLicenseKey(object param)
        {
            // Clears the previous product's values before the new record loads.
            this.Date = null;
            UsersCount = 0;
            this.StrKey = "";
            ShowBusyIndicator = true;
            // Must be set before building the query, because getLicenseQueryExpression filters on
            // SelectedProduct.
            SelectedProduct = param.ToString();
           
            QueryExpression query = getLicenseQueryExpression();
            CrmHelper.RetrieveMultiple(this.Service, query, getRecordsCallBack);
        }


        /// <summary>
        /// Only the first matching record is used. When no record exists, StrKey becomes empty and
        /// the other fields stay cleared.
        /// </summary>
        private void getRecordsCallBack(ObservableCollection<Entity> entities)
        {
            ShowBusyIndicator = false;
            if (entities != null && entities.Count > 0)
            {
                // Assigning the key runs its decoding first; the next line then overwrites any
                // count that GetUsers decoded with the stored licensed-user value.
                this.StrKey = entities[0]["lantebex_licensekey"].ToString();
                this.UsersCount = Convert.ToInt32(entities[0]["lantebex_licensedusers"].ToString());
                // For short keys, a warning appears when the stored count is below the counted CRM
                // users, for example a stored 20 against 25 counted users.
                if (this.StrKey.Length < 14)
                {
                    if (this.UsersCount < this.LicensedUsersCount)
                        MessageBox.Show("Licensed users limit exceeded");
                }
            }
            else
                this.StrKey = "";           
        }

        private OrganizationServiceClient getService(Uri serviceUrl)
        {
            var binding = new BasicHttpBinding(Uri.UriSchemeHttps.Equals(serviceUrl.Scheme) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly)
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                SendTimeout = TimeSpan.FromMinutes(10)
            };

            return new OrganizationServiceClient(binding, new EndpointAddress(serviceUrl));
        }
        #region Create Record

        private void CreateRecord(object param)
        {
            ShowBusyIndicator = true;
            // The licence check and save run only once a product is selected.
            if (SelectedProduct != null)
            {
                CheckLicense();
            }
            else
                MessageBox.Show("Please Select a Product");
            
        }

        private void CheckLicense()
        {
            // LicenseHelper.CheckLicense receives the key, the user count as text, and the
            // organisation name joined directly with the product name. On success the product's
            // licence record is fetched so that retrieveSettingsCallback can update it or create a
            // new one. The acceptance message appears as soon as the query is sent, before the
            // save finishes.
            if (LicenseHelper.CheckLicense(StrKey, this.UsersCount.ToString(), this.StrORG + this.SelectedProduct))
            {
                QueryExpression query = getLicenseQueryExpression();
                CrmHelper.RetrieveMultiple(this.Service, query, retrieveSettingsCallback);
                MessageBox.Show("License Accepted...");
            }
            else
            {
                // On failure nothing is saved and only the busy indicator is reset.
                MessageBox.Show("A license error has occurred for a CRM add-on Solution by LANTEBEX. Contact your CRM system administrator. License purchase may be required.\r\nLANTEBEX Website: www.addon-vendor.example \r\nContact Email: sales@addon-vendor.example\r\n"); ShowBusyIndicator = false;
            }
        }

        /// <summary>
        /// Starts from the number of enabled users. It subtracts one for each caltype attribute
        /// equal to 1 and each accessmode attribute equal to 4, then one more when any fullname is
        /// "Support User" and one more for "Delegated Admin". Each branch also resets
        /// _crmUserCount, the floor that the LicensedUsersCount setter enforces. Example: 10 users,
        /// one with caltype 1 and no special names, gives a count of 9 with a floor of 8, then the
        /// no-support-user branch raises the floor to 9.
        /// </summary>
        private void retrieveUsersCallBack(ObservableCollection<Entity> entities)
        {
            bool hasSupportUser=false;
            bool hasDelegatedAdmin = false;

            // With no result the count stays 0, but the product list below is still filled.
            if (entities == null)
                LicensedUsersCount = 0;
            else
            {
                LicensedUsersCount = entities.Count;
                foreach (var ent in entities.ToList())
                {
                    foreach (KeyValuePair<string, object> attr in ent.Attributes)
                    {
                        if (attr.Key == "fullname")
                        {
                            if(attr.Value.ToString()=="Support User")
                                hasSupportUser=true;
                            else if (attr.Value.ToString() == "Delegated Admin")
                                hasDelegatedAdmin = true;    
                        }
                        if (attr.Key == "caltype")
                            if (((OptionSetValue)attr.Value).Value == 1)
                            {
                                LicensedUsersCount -= 1;
                                _crmUserCount = LicensedUsersCount - 1;
                            }
                        
                        if(attr.Key=="accessmode")
                            if(((OptionSetValue)attr.Value).Value==4)
                            {
                                LicensedUsersCount-=1;
                                _crmUserCount=LicensedUsersCount-1;
                            }
                    }
                }
                
                if(hasSupportUser==true)
                {
                    LicensedUsersCount-=1;
                    _crmUserCount=LicensedUsersCount -1;
                }
                else
                {
                    // The self-assignment re-runs the setter's range check and raises a change
                    // notification; the floor then becomes equal to the count.
                    LicensedUsersCount = LicensedUsersCount;
                    _crmUserCount = LicensedUsersCount;
                }
                if(hasDelegatedAdmin==true)
                {
                    LicensedUsersCount-=1;
                    _crmUserCount=LicensedUsersCount-1;
                }
                else
                {
                    LicensedUsersCount =  LicensedUsersCount;
                    _crmUserCount=LicensedUsersCount;
                }

            }

            // Each init-parameter key given to the host becomes one product name. Setting
            // SelectedProduct here does not load a licence; only ProductChangedCommand does that.
            foreach (var key in Application.Current.Host.InitParams.Keys)
            {
                InstalledProducts.Add(key);
            }
            SelectedProduct = InstalledProducts.FirstOrDefault();
            ShowBusyIndicator = false;
        }

        /// <summary>
        /// Matches licence records whose name field equals the current SelectedProduct, so callers
        /// set the product before calling.
        /// </summary>
        private QueryExpression getLicenseQueryExpression()
        {
            QueryExpression query = new QueryExpression
            {
                ColumnSet = new ColumnSet { AllColumns = true },
                EntityName = "lantebex_licensing",
                Criteria = new FilterExpression
                 {
                     Conditions = new ObservableCollection<ConditionExpression>
                     {
                         new ConditionExpression
                         {
                             AttributeName = "lantebex_name",
                             Operator = ConditionOperator.Equal,
                             Values = new ObservableCollection<object> {this.SelectedProduct}
                         }
                     }
                 }
            };
            return query;
        }

        void service_CreateCompleted(object sender, CreateCompletedEventArgs e)
        {
            ShowBusyIndicator = false;
        }

        /// <summary>
        /// An empty result means the product has no licence record yet, so one is created with the
        /// key, product name and user count. Otherwise the first record is updated with the current
        /// key and count. Both completion handlers only clear the busy indicator.
        /// </summary>
        private void retrieveSettingsCallback(ObservableCollection<Entity> entities)
        {
            //Check if license settings entity exists, if not create one
            if (entities.Count == 0)
            {
                Entity objEntity = CreateNewLicense();
                this.Service.CreateCompleted += new EventHandler<CreateCompletedEventArgs>(service_CreateCompleted);
                this.Service.CreateAsync(objEntity);
            }
            else
            {
                Entity objEntity = UpdateLicenseEntity(entities);
                this.Service.UpdateCompleted += new EventHandler<System.ComponentModel.AsyncCompletedEventArgs>(service_UpdateCompleted);
                this.Service.UpdateAsync(objEntity);
            }
        }

        /// <summary>
        /// Builds a fresh entity that carries only the record's id, its logical name and the two
        /// changed fields, so no other stored fields are sent with the update.
        /// </summary>
        private Entity UpdateLicenseEntity(ObservableCollection<Entity> entities)
        {
            Entity objEntity = new Entity();
            objEntity.Id = entities[0].Id;
            objEntity.LogicalName = entities[0].LogicalName;

            objEntity.Attributes = new AttributeCollection();            
            objEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensedusers", this.UsersCount));            
            objEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensekey", this.StrKey));

           
            return objEntity;
        }

        private Entity CreateNewLicense()
        {
            Entity objEntity = new Entity();
            objEntity.LogicalName = "lantebex_licensing";
            objEntity.Attributes = new AttributeCollection();

            objEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensekey", this.StrKey));
            objEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_name", this.SelectedProduct));
            objEntity.Attributes.Add(new KeyValuePair<string, object>("lantebex_licensedusers", this.UsersCount));
          
            return objEntity;
        }

        void service_UpdateCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ShowBusyIndicator = false;
        }

        /// <summary>
        /// Removes the dashes and turns each pair of hex digits into one character. It then XORs
        /// each character with the character at the same position in a fixed string and keeps the
        /// non-zero results. The last 8 decoded characters are read as month, day and four-digit
        /// year. The part before them is the organisation name followed by the text put into
        /// LicProd: with organisation "ORG", the decoded "ORG" + "PROD" + MMDDYYYY gives LicProd
        /// "PROD".
        /// </summary>
        private void GetDate()
        {
            string key = StrKey.Trim();
            string decodedKey = "";
            string[] items = key.Split('-');
            string concatenateKeyPieces = "";
            for (int i = 0; i < items.Length; i++)
                concatenateKeyPieces += items[i];
            string decimalKey = HexToDecimal(concatenateKeyPieces);
            string strSecret = "lkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewqlkjhgfdsapoiuytrewq";
            char[] chkey = decimalKey.ToCharArray();
            char[] chSecret = strSecret.ToCharArray();
            // Sized to the hex string, which is twice the decoded length, so the upper half stays
            // zero. The filter below drops those zeros and also stops 9 positions before the end.
            char[] chTotal = new char[concatenateKeyPieces.Length];
            //Xor the key and secret
            for (int iCounter = 0; iCounter < decimalKey.Length; iCounter++)
            {
                chTotal[iCounter] = (char)(Convert.ToInt32(chkey[iCounter]) ^ Convert.ToInt32(chSecret[iCounter]));
            }

            for (int i = 0; i < chTotal.Length - 9; i++)
                if (chTotal[i] != 0)
                    decodedKey = decodedKey + chTotal[i];

            // An empty result leaves Date and LicProd unchanged.
            if (decodedKey != "")
            {
                string s = decodedKey.Substring(0, decodedKey.Length - 8);
                LicProd = s.Substring(this.strORG.Length);

                // Positions counted from the end: for a 20-character decoded string the month is
                // at index 12, the day at 14, and the year at 16 to 19.
                this.Date = new DateTime(Convert.ToInt32(decodedKey.Substring(decodedKey.Length - 4)), Convert.ToInt32(decodedKey.Substring(decodedKey.Length - 8, 2)), Convert.ToInt32(decodedKey.Substring(decodedKey.Length - 6, 2)));
                this.Date = this.Date.Value;
            }
        }

        /// <summary>
        /// Decrypts the key with LicenseHelper, splits it on '-', joins the first two parts and
        /// reads them as one hex number, then subtracts 555. Example: parts "02" and "5B" give
        /// 0x025B = 603, so 48 users. An empty or null key returns 0 without touching UsersCount.
        /// </summary>
        public int GetUsers()
        {
            if (StrKey != null && StrKey != "")
            {
                string strDecoded = LicenseHelper.Decrypt(StrKey);
                string[] vals = strDecoded.Split('-');
                string sum = vals[0] + vals[1];
                int total = Convert.ToInt32(sum, 16);
                UsersCount = total - 555;

                return UsersCount;
            }
            else
                return 0;
        }

        /// <summary>
        /// Reads two hex digits at a time and appends the character with that code, so "4142"
        /// becomes "AB". A trailing odd digit is dropped.
        /// </summary>
        private static string HexToDecimal(string srln)
        {
            string srlnfinal = "";
            while (srln.Length > 1)
            {
                srlnfinal += Convert.ToChar(Convert.ToUInt32(srln.Substring(0, 2), 16)).ToString();
                srln = srln.Substring(2, srln.Length - 2);
            }
            return srlnfinal;
        }
        #endregion



        #endregion

        #region ICommand region

        
        private bool ValidateCreateRecordCommand(object param)
        {
            // Only an empty key disables the command; a null key still passes.
            return StrKey != string.Empty;
        }

        /// <summary>
        /// Returns a command that saves the data
        /// </summary>
        public ICommand CreateRecordCommand
        {
            get
            {
                // A new command object is built on every read.
                return new BaseCommand(CreateRecord, ValidateCreateRecordCommand);
            }
        }

        public ICommand ProductChangedCommand
        {
            // Runs SetLicenseKey with the combo box's selected item as its parameter.
            get { return new BaseCommand(SetLicenseKey, null); }
        }
        #endregion
    }
}
