/*
 * Builds an in-memory batch of employer pay events, each holding per-employee payment, tax, super
 * and termination records, and posts the batch as JSON to a configured endpoint with a bearer
 * token obtained through MSAL. SingleTouchInit must run first: it stores endpoint, identity,
 * declaration and proxy settings, and creates both the event list and the PublicClientApplication
 * that the sign-in and send calls use. SingleTouchAddPayEvent then creates or updates one event
 * per employer ABN, and each employee method finds or creates a record by payroll ID inside that
 * event before setting its fields. Sending gets a token silently or interactively, builds an
 * HttpClient for the chosen proxy or credential mode, posts STPEvents and clears it. Public
 * methods report failure through a bool or a tuple with text, and much of that text is also kept
 * in GlobalMessage for SendString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Microsoft.Identity.Client;
using Newtonsoft.Json;

namespace STPSendLibrary
{
    /// <summary>
    /// One instance holds one configuration, one event batch, one MSAL client and the latest status
    /// strings, all in fields that every public method reads or writes. Calls share these fields
    /// without any locking.
    /// </summary>
    public class STPSend : IDisposable
    {
        /// <summary>
        /// The batch that SendSTPMessage and Send post as the JSON body. It is null until
        /// SingleTouchInit creates it, and while it is null every Add method throws
        /// STPExceptionSTPEventIsNull, which is caught into the error text. SingleTouchAddPayEvent
        /// keeps one event per OrgABN by updating a match instead of adding a second one.
        /// </summary>
        public List<STPEventViewModel> STPEvents = null;

        private string XmlPayload = "";
       
        /// <summary>
        /// Target of the post in SendSTPMessage, set by SingleTouchInit; Send uses its own local
        /// endpoint instead.
        /// </summary>
        private string ApiEndPoint = null;
        
        /// <summary>
        /// Scopes passed to every token acquisition made through _clientApp.
        /// </summary>
        private string[] ApiScopes = null;

        /// <summary>
        /// Authority template shared by all instances; SingleTouchInit and Send replace the
        /// {tenant} and {policy} tokens in it to form the authority passed to MSAL.
        /// </summary>
        private static string BaseAuthority = "https://login.microsoftonline.com/tfp/{tenant}/{policy}/oauth2/v2.0/authorize";
        
        /// <summary>
        /// Built from BaseAuthority in SingleTouchInit and passed to the silent and interactive
        /// token calls, so they run against the tenant and policy given there.
        /// </summary>
        private string Authority = null;
        
        private string Tenant = null;
        
        private string ClientId = null;
        
        /// <summary>
        /// Policy name used twice: to build Authority, and by GetUserByPolicy to pick the cached
        /// account whose decoded identifier ends with it.
        /// </summary>
        private string PolicySignUpSignIn = null;
        
        /// <summary>
        /// Set only in SingleTouchInit; SingleTouchSendMessage refuses to send unless
        /// DeclarationAccepted is true and this name is not blank. The declaration arguments of
        /// SingleTouchAddPayEvent do not take part in that check.
        /// </summary>
        private string DeclarationAcceptedBy = null;
        
        private bool DeclarationAccepted = false;
        
        /// <summary>
        /// True when SingleTouchInit received a non-empty proxy user ID, independent of useProxy;
        /// the same ID and password are then sent as server credentials on the HttpClientHandler.
        /// </summary>
        private bool UseNetworkAuth = false;
        
        /// <summary>
        /// SingleTouchInit fills this pair and the ProxyAuth pair below from the same two
        /// arguments, so the proxy and the server receive identical credentials.
        /// </summary>
        private string NwAuthUserID = null;
        
        private string NwAuthPassword = null;
        
        private bool UseProxy = false;
        
        private string ProxyAuthUserID = null;
        
        private string ProxyAuthPassword = null;
        
        private string ProxyAddress = null;
        
        private string ProxyPort = null;
        
        /// <summary>
        /// Last status or error text, overwritten by most public methods and read back through
        /// SendString; callers that only get a bool find the details here.
        /// </summary>
        private string GlobalMessage = null;
        
        /// <summary>
        /// Token summary written by IsSignedIn on success and read through SendToken; Resettring
        /// does not clear it.
        /// </summary>
        private string GlobalMessageT = null;
        
        private string DSFPath = null;
        
        /// <summary>
        /// The MSAL client created by SingleTouchInit and used for sign-in, sign-out, IsSignedIn
        /// and SendSTPMessage. Before SingleTouchInit it is null: most of those methods catch the
        /// resulting NullReferenceException and report failure, while MySignIn and SignOut touch it
        /// outside any try and let the exception reach the caller.
        /// </summary>
        private PublicClientApplication _clientApp = null;

        /// <summary>
        /// Also thrown by the employee methods when STPEvents exists but has no event for the given
        /// ABN, so this text covers both a missing SingleTouchInit and a missing
        /// SingleTouchAddPayEvent for that employer.
        /// </summary>
        public const string STPExceptionSTPEventIsNull = "Please create STP Event object by calling SingleTouchInit() method.";

        
        /// <summary>
        /// Format slots: {0} is a method name and {1} a payroll ID, so
        /// ("SingleTouchAddEventEmployeeAllowance", "E7") gives "Failed to create
        /// SingleTouchAddEventEmployeeAllowance object. Employee: E7".
        /// </summary>
        public const string STPExceptionSTPFnFailedToCreate = "Failed to create {0} object. Employee: {1}";

        /// <summary>
        /// Format slots: {0} is the list kind, {1} the duplicate key and {2} the payroll ID; the
        /// deduction and termination-payment methods throw it when their key is already present.
        /// </summary>
        public const string STPExceptionSTPFnItemAlreadyExistsInList = "{0} item of type {1} already exists. Employee: {2}";
        
        /// <summary>
        /// Stores all configuration and builds the MSAL client; it must precede every other call.
        /// Returns true on success. On any exception it appends the details to error, copies the
        /// combined text into GlobalMessage and returns false, leaving fields assigned before the
        /// failure in place.
        /// </summary>
        public bool SingleTouchInit (string apiEndPoint
            , string[] apiScopes
            , string aadClientId
            , string aadTenant
            , string aadPolicy
            , bool hasBeenAccepted
            , string declarationAcceptedBy
            , bool useProxy
            , string proxyAuthUserID
            , string proxyAuthPassword
            , string proxyAddress
            , string proxyPort
            , string DSFPath
            , ref string error)
        {
            bool ret = true;

            try
            {
                this.ApiEndPoint = apiEndPoint;
                this.ApiScopes = apiScopes;
                this.ClientId = aadClientId;                
                this.Tenant = aadTenant;
                this.PolicySignUpSignIn = aadPolicy;
                // Example: tenant T and policy P turn the template into
                // .../tfp/T/P/oauth2/v2.0/authorize. A null tenant or policy makes string.Replace
                // remove the token, leaving an empty path segment.
                this.Authority = BaseAuthority
                                .Replace("{tenant}", this.Tenant)
                                .Replace("{policy}", this.PolicySignUpSignIn);

                this.DeclarationAccepted = hasBeenAccepted;
                this.DeclarationAcceptedBy = declarationAcceptedBy;
                // Network authentication is switched on by the presence of a proxy user ID, not by
                // useProxy, so credentials given with useProxy false still go to the server as
                // handler credentials in SendSTPMessage and Send.
                this.UseNetworkAuth = !string.IsNullOrEmpty(proxyAuthUserID);                
                this.NwAuthUserID = proxyAuthUserID;
                this.NwAuthPassword = proxyAuthPassword;
                this.UseProxy = useProxy;
                this.ProxyAuthUserID = proxyAuthUserID;
                this.ProxyAuthPassword = proxyAuthPassword;                
                this.ProxyAddress = proxyAddress;
                this.ProxyPort = proxyPort;

                // An existing list is kept, so calling SingleTouchInit again keeps any queued
                // events while replacing the settings and the MSAL client.
                if (this.STPEvents == null)
                    this.STPEvents = new List<STPEventViewModel>();

                // The token cache comes from TokenCacheHelper for the DSFPath argument; the silent
                // token calls elsewhere rely on the accounts this cache holds.
                _clientApp = new PublicClientApplication(this.ClientId, this.Authority, TokenCacheHelper.GetUserCache(DSFPath));
            }
            catch (Exception ex)
            {
                // += appends, so a caller that reuses the same error string collects messages from
                // several failed calls; a null error simply becomes the details text.
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Creates or updates the employer-level event keyed by employerABN; this must happen
        /// before any employee method for that ABN, which otherwise fails with
        /// STPExceptionSTPEventIsNull. Returns true on success, or appends the exception details to
        /// error and returns false.
        /// </summary>
        public bool SingleTouchAddPayEvent
            (string employerABN
            , string employerName
            , string branchID
            , string bmsID
            , string payrollGroupID
            , decimal w1PeriodAmount
            , decimal w2PeriodAmount
            , string ProductID
            , DateTime eventDate
            , DateTime paymentDate
            , string payrollTrxID
            , bool isUpdate
            , bool isFullFileReplacement
            , bool declarationIsAccepted
            , string declarationAcceptedBy
            , ref string error)
        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {

                    // The lookup is exact, case-sensitive string equality on OrgABN, so the same
                    // number written with spaces produces a second event.
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent == null)
                    {
                        stpEvent = new STPEventViewModel();

                        stpEvent.OrgABN = employerABN;
                        stpEvent.OrgName = employerName;
                        stpEvent.BranchID = branchID;
                        stpEvent.BMSID = bmsID;
                        stpEvent.PayrollGroupID = payrollGroupID;
                        stpEvent.EventDate = eventDate;
                        stpEvent.PaymentDate = paymentDate;
                        stpEvent.PayrollTrxID = payrollTrxID;
                        stpEvent.IsUpdate = isUpdate;
                        stpEvent.IsFullFileReplacement = isFullFileReplacement;
                        // DeclarationAcceptedBy is set only when the event is first created; the
                        // update branch below leaves the first value in place.
                        stpEvent.DeclarationAcceptedBy = declarationAcceptedBy;
                        // Decimal to double takes the nearest double value, so an amount like 0.1m
                        // is stored as the closest binary fraction rather than exactly.
                        stpEvent.EmployerPeriodW1 = (double)w1PeriodAmount;
                        stpEvent.EmployerPeriodW2 = (double)w2PeriodAmount;
                        stpEvent.ProductID = ProductID;

                        this.STPEvents.Add(stpEvent);
                    }
                    else
                    {
                        // The update branch overwrites every employer field except
                        // DeclarationAcceptedBy and leaves EventRecords alone, so employees
                        // already added stay with the event.
                        stpEvent.OrgABN = employerABN;
                        stpEvent.OrgName = employerName;
                        stpEvent.BranchID = branchID;
                        stpEvent.BMSID = bmsID;
                        stpEvent.PayrollGroupID = payrollGroupID;
                        stpEvent.EventDate = eventDate;
                        stpEvent.PaymentDate = paymentDate;
                        stpEvent.PayrollTrxID = payrollTrxID;
                        stpEvent.IsUpdate = isUpdate;
                        stpEvent.IsFullFileReplacement = isFullFileReplacement;
                        stpEvent.EmployerPeriodW1 = (double)w1PeriodAmount;
                        stpEvent.EmployerPeriodW2 = (double)w2PeriodAmount;
                        stpEvent.ProductID = ProductID;
                    }
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Creates or refreshes an employee record in the ABN's event, keyed by empPayrollID, and
        /// sets identity, address and period fields. Other employee methods may already have
        /// created a stub with only the payroll ID; this call fills that stub in place instead of
        /// adding a second record.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeePayment (string employerABN
                                                , string empPayrollID
                                                , string empTfn
                                                , string empContractorABN
                                                , string empFamilyName
                                                , string empFirstName
                                                , string empOtherNames
                                                , DateTime? empDateOfBirth
                                                , DateTime? empHiredDate
                                                , DateTime? empTermDate
                                                , string empAddressLine1
                                                , string empAddressLine2
                                                , string empSuburb
                                                , string empState
                                                , string empPostCode
                                                , string empCountry
                                                , string empEmail
                                                , string empPhone
                                                , DateTime? payEventStartDate
                                                , DateTime? payEventEndDate
                                                , bool payEventFinalEventIndicator
                                                , ref string error)
        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        bool newEventEmp = false;
                        // Matching is exact string equality within this employer's event only; the
                        // same payroll ID under another ABN is a separate record.
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        // newEventEmp defers the Add until all fields are set, so a new record
                        // enters EventRecords complete.
                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel();
                            newEventEmp = true;
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeePayrollID = empPayrollID;
                            stpEventEmp.PayeeTFN = empTfn;
                            stpEventEmp.ContractorABN = empContractorABN;
                            stpEventEmp.PayeeFamilyName = empFamilyName;
                            stpEventEmp.PayeeFirstName = empFirstName;
                            stpEventEmp.PayeeOtherName = empOtherNames;
                            stpEventEmp.PayeeDateOfBirth = empDateOfBirth;
                            stpEventEmp.PayeeCommencementDate = empHiredDate;
                            stpEventEmp.PayeeCessationDate = empTermDate;
                            stpEventEmp.PayeeAddressLine1 = empAddressLine1;
                            stpEventEmp.PayeeAddressLine2 = empAddressLine2;
                            stpEventEmp.PayeeSuburb = empSuburb;
                            stpEventEmp.PayeeState = empState;
                            stpEventEmp.PayeePostcode = empPostCode;
                            stpEventEmp.PayeeCountry = empCountry;
                            stpEventEmp.PayeeEmail = empEmail;
                            stpEventEmp.PayeePhone = empPhone;
                            stpEventEmp.PeriodStartDate = payEventStartDate;
                            stpEventEmp.PeriodEndDate = payEventEndDate;                            
                            stpEventEmp.FinalEventIndicator = payEventFinalEventIndicator;
                        }
                        else
                            throw new Exception(String.Format("Failed to create STPEventEEViewModel object. Employee: {0} TFN {1} {2}",
                                                                            empPayrollID, empTfn, !String.IsNullOrWhiteSpace(empContractorABN) ? String.Format("ABN {0}", empContractorABN) : ""));

                        // An existing record is already in the list and was updated in place, so
                        // only a new record needs adding.
                        if (newEventEmp)
                            stpEvent.EventRecords.Add(stpEventEmp);
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Appends one allowance to the employee, creating a stub employee when none exists. There
        /// is no duplicate check: two calls with the same type add two items, unlike the deduction
        /// method.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeAllowance
                                (string employerABN
                                , string empPayrollID
                                , string allowanceType
                                , string allowanceDescription
                                , decimal allowanceYTDAmount
                                , ref string error)
        {
            bool ret = true;
            
            try
            {
                
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);
                    
                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            // Stub holding only PayeePayrollID;
                            // SingleTouchAddPayEventEmployeePayment can fill the remaining fields
                            // later, so the employee methods can be called in any order once the
                            // event exists.
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeAllowances.Add(new AllowanceItem()
                            {
                                AllowanceType = allowanceType,
                                AllowanceDescription = allowanceDescription,
                                AllowanceAmount = (double)allowanceYTDAmount
                            });
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeAllowance", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }
            
            return ret;
        }

        /// <summary>
        /// Adds one deduction per DeductionType to the employee; a second call with the same type
        /// throws STPExceptionSTPFnItemAlreadyExistsInList, returns false and keeps the first
        /// amount.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeDeduction
                                (string employerABN
                                , string empPayrollID
                                , string deductionType
                                , decimal deductionYTDAmount
                                , ref string error)
        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            // Type matching is exact; adding type F twice for E7 gives
                            // "EmployeeDeduction item of type F already exists. Employee: E7". A
                            // stub employee created just above stays in EventRecords even when
                            // this throws.
                            DeductionItem di = stpEventEmp.PayeeDeductions.Find(x => x.DeductionType == deductionType);
                           
                            if (di != null)
                                throw new Exception(String.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeDeduction", deductionType, empPayrollID));

                            stpEventEmp.PayeeDeductions.Add(new DeductionItem()
                            {
                                DeductionType = deductionType,
                                DeductionAmount = (double)deductionYTDAmount
                            });
                        }

                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeDeduction", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Overwrites all eight gross payment and withholding totals on each call, so passing zero
        /// for one of them clears any value set before.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWageAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empGrossPayYTDAmount
                                , decimal empPAYGWTaxYTDAmount
                                , decimal empCDEPYTDAmount
                                , decimal empExemptForeignEmploymentIncomeYTDAmount
                                , decimal empRFBTaxableYTDAmount
                                , decimal empRFBExemptYTDAmount
                                , decimal empOtherSpecifiedGrossPaymentYTDAmount
                                , decimal empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            // Each decimal is converted to the nearest double for the view model.
                            stpEventEmp.PayeeGrossPayments = (double)empGrossPayYTDAmount;
                            stpEventEmp.PayeeTotalINBPAYGWAmount = (double)empPAYGWTaxYTDAmount;
                            stpEventEmp.PayeeCDEPPaymentAmount = (double)empCDEPYTDAmount;
                            stpEventEmp.PayeeExemptForeignIncomeAmount = (double)empExemptForeignEmploymentIncomeYTDAmount;
                            stpEventEmp.PayeeRFBTaxableAmount = (double)empRFBTaxableYTDAmount;
                            stpEventEmp.PayeeRFBExemptAmount = (double)empRFBExemptYTDAmount;
                            stpEventEmp.PayeeOtherSpecifiedGrossPayments = (double)empOtherSpecifiedGrossPaymentYTDAmount;
                            stpEventEmp.PayeeTotalOtherSpecifiedPaymentsPAYGWAmount = (double)empTotalOtherSpecifiedPaymentsPAYGWTaxYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeWageAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the three super-related totals on the employee, replacing any earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeSuperAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal employerSGCYTDAmount
                                , decimal employerAdditionalYTDAmount
                                , decimal empOrdTimeEarningsYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.SuperGuaranteeAmount = (double)employerSGCYTDAmount;
                            stpEventEmp.ReportableEmployerSuperContribution = (double)employerAdditionalYTDAmount;
                            stpEventEmp.OTEAmount = (double)empOrdTimeEarningsYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeSuperAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the labour-hire gross and withholding amounts, replacing any earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empLabourHireGrossPayYTDAmount
                                , decimal empLabourHirePAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeLabourHireGrossPayment = (double)empLabourHireGrossPayYTDAmount;
                            stpEventEmp.PayeeTotalLabourHirePAYGWAmount = (double)empLabourHirePAYGWTaxYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeBusinessAndPersonalServicesIncomeAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets foreign employment income gross, withholding and foreign tax paid, replacing any
        /// earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empForeignEmploymentIncomeGrossYTDAmount
                                , decimal empForeignEmploymentIncomePAYGWTaxYTDAmount
                                , decimal empForeignEmploymentIncomeForeignTaxPaid
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeGrossPaymentsForeignEmployment = (double)empForeignEmploymentIncomeGrossYTDAmount;
                            stpEventEmp.PayeeTotalFEIPAYGWAmount = (double)empForeignEmploymentIncomePAYGWTaxYTDAmount;
                            stpEventEmp.PayeeForeignEmploymentIncomeForeignTaxPaid = (double)empForeignEmploymentIncomeForeignTaxPaid;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeForeignEmploymentIncomeAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the JPDA gross, foreign tax and withholding totals, replacing any earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empJPDAForeignEmploymentIncomeGrossPayYTDAmount
                                , decimal empJPDAForeignEmploymentIncomeForeignTaxYTDAmount
                                , decimal empTotalFeiJpdaPAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeGrossPaymentsJPDAForeignEmployment = (double)empJPDAForeignEmploymentIncomeGrossPayYTDAmount;
                            stpEventEmp.PayeeJPDAFEIForeignTaxPaid = (double)empJPDAForeignEmploymentIncomeForeignTaxYTDAmount;
                            stpEventEmp.PayeeTotalFEIJPDAPAYGWAmount = (double)empTotalFeiJpdaPAYGWTaxYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeJointPetroleumDevelopmentAreaAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets lump sum amounts only when they are positive, so zero or negative arguments leave
        /// any earlier value in place rather than clearing it.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeLumpSumAmounts
                                (string employerABN
                                , string empPayrollID
                                , string empLumpSum_A_Type
                                , decimal empLumpSum_A_YTDAmount
                                , decimal empLumpSum_B_YTDAmount
                                , decimal empLumpSum_D_YTDAmount
                                , decimal empLumpSum_E_YTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            // A needs both a non-blank type and a positive amount: type X with 500
                            // sets both fields, while a blank type with 500 or type X with 0 sets
                            // neither.
                            if (!String.IsNullOrWhiteSpace(empLumpSum_A_Type) && empLumpSum_A_YTDAmount > 0)
                            {
                                stpEventEmp.PayeeLumpSumPaymentAType = empLumpSum_A_Type;
                                stpEventEmp.PayeeLumpSumPaymentA = (double)empLumpSum_A_YTDAmount;
                            }

                            if (empLumpSum_B_YTDAmount > 0)
                                stpEventEmp.PayeeLumpSumPaymentB = (double)empLumpSum_B_YTDAmount;

                            if (empLumpSum_D_YTDAmount > 0)
                                stpEventEmp.PayeeLumpSumPaymentD = (double)empLumpSum_D_YTDAmount;

                            if (empLumpSum_E_YTDAmount > 0)
                                stpEventEmp.PayeeLumpSumPaymentE = (double)empLumpSum_E_YTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeLumpSumAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Copies onboarding declaration fields onto the employee, replacing any earlier values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeOnboarding
                                (string employerABN
                                , string empPayrollID
                                , string empEmploymentTypeCode
                                , string empResidencyStatus
                                , bool empTaxFreeThresholdClaimed
                                , bool empHigherEducationLoanProgramIndicator
                                , bool empTradeSupportLoanIndicator
                                , bool empStudentLoanIndicator
                                , DateTime empDeclarationDate
                                , bool empDeclarationAcceptanceIndicator
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeEmploymentTypeCode = empEmploymentTypeCode;
                            stpEventEmp.PayeeResidencyStatus = empResidencyStatus;
                            stpEventEmp.PayeeTaxFreeThresholdClaimed = empTaxFreeThresholdClaimed;
                            stpEventEmp.PayeeHELPIndicator = empHigherEducationLoanProgramIndicator;
                            stpEventEmp.PayeeTradeSupportLoanIndicator = empTradeSupportLoanIndicator;
                            stpEventEmp.PayeeStudentLoanIndicator = empStudentLoanIndicator;
                            stpEventEmp.PayeeDeclarationDate = empDeclarationDate;
                            stpEventEmp.PayeeDeclarationAcceptanceIndicator = empDeclarationAcceptanceIndicator;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeOnboarding", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Adds one termination payment item; an item with the same ETPCode and payment date
        /// already on the employee throws the already-exists error, while the same code on another
        /// date is accepted as a new item.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeTerminationPayment
                                (string employerABN
                                , string empPayrollID
                                , string ETPCode
                                , DateTime empETPPaymentDate
                                , decimal empETPTaxFreeComponentYTDAmount
                                , decimal empETPTaxableComponentYTDAmount
                                , decimal empTotalEtpPAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {


                            // Date comparison is full DateTime equality, so the same day with
                            // different time parts counts as a different item.
                            ETPItem etp = stpEventEmp.ETPItems.Find(x => x.ETPCode == ETPCode && x.PayeeETPPaymentDate == empETPPaymentDate);
                            if (etp != null)
                                throw new Exception(String.Format(STPExceptionSTPFnItemAlreadyExistsInList, "EmployeeETP", ETPCode, empPayrollID));

                            stpEventEmp.ETPItems.Add(new ETPItem()
                            {
                                ETPCode = ETPCode
                                                                                ,PayeeETPPaymentDate = empETPPaymentDate
                                                                                ,PayeeTerminationPaymentTaxFreeComponent = (double)empETPTaxFreeComponentYTDAmount
                                                                                ,PayeeTerminationTaxableComponent = (double)empETPTaxableComponentYTDAmount
                                                                                ,PayeeTotalETPPAYGWAmount = (double)empTotalEtpPAYGWTaxYTDAmount
                            });
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeTerminationPayment", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the voluntary agreement gross and withholding amounts, replacing any earlier
        /// values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empVoluntaryAgreementGrossPayYTDAmount
                                , decimal empVoluntaryAgreementPAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeVoluntaryAgreementGrossPayment = (double)empVoluntaryAgreementGrossPayYTDAmount;
                            stpEventEmp.PayeeVoluntaryAgreementPAYGWAmount = (double)empVoluntaryAgreementPAYGWTaxYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddEventEmployeeVoluntaryAgreementAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sets the working holiday maker gross and withholding amounts, replacing any earlier
        /// values.
        /// </summary>
        public bool SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts
                                (string employerABN
                                , string empPayrollID
                                , decimal empWorkingHolidayMakerGrossPayYTDAmount
                                , decimal empWorkingHolidayMakerPAYGWTaxYTDAmount
                                , ref string error)

        {
            bool ret = true;

            try
            {
                if (this.STPEvents != null)
                {
                    STPEventViewModel stpEvent = this.STPEvents.Find(x => x.OrgABN == employerABN);

                    if (stpEvent != null)
                    {
                        STPEventEmpViewModel stpEventEmp = stpEvent.EventRecords.Find(x => x.PayeePayrollID == empPayrollID);

                        if (stpEventEmp == null)
                        {
                            stpEventEmp = new STPEventEmpViewModel() { PayeePayrollID = empPayrollID };
                            stpEvent.EventRecords.Add(stpEventEmp);
                        }

                        if (stpEventEmp != null)
                        {
                            stpEventEmp.PayeeWorkingHolidayMakerGrossPayment = (double)empWorkingHolidayMakerGrossPayYTDAmount;
                            stpEventEmp.PayeeWorkingHolidayMakerPAYGWAmount = (double)empWorkingHolidayMakerPAYGWTaxYTDAmount;
                        }
                        else
                            throw new Exception(String.Format(STPExceptionSTPFnFailedToCreate, "SingleTouchAddSingleTouchAddEventEmployeeWorkingHolidayMakerAmounts", empPayrollID));
                    }
                    else
                        throw new Exception(STPExceptionSTPEventIsNull);
                }
                else
                    throw new Exception(STPExceptionSTPEventIsNull);
            }
            catch (Exception ex)
            {
                error += STPSend.GetExceptionDetails(ex);
                GlobalMessage = error;
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Submit Message to API Gateway
        /// </summary>
        /// <returns>Task<bool></bool></returns>
        public async Task<Tuple<bool, string>> SingleTouchSendMessage()        
        {
            try
            {
                // Checks only the values given to SingleTouchInit; the events are not inspected,
                // so an empty STPEvents list is still posted.
                if (!this.DeclarationAccepted || string.IsNullOrWhiteSpace(this.DeclarationAcceptedBy))
                    throw new Exception("The declaration of authorisation and correctness was not accepted or not signed. Please accept or sign this before sending.");

                // SendSTPMessage reports most failures as a false tuple itself; the catch below
                // handles the declaration exception and anything that escapes SendSTPMessage.
                return await SendSTPMessage();
            }
            catch (Exception ex)
            {
                // GlobalMessage is set only on this path; a tuple from SendSTPMessage, success or
                // failure, is returned without touching it.
                this.GlobalMessage = GetExceptionDetails(ex);
                return new Tuple<bool, string>(false, GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Submit Message to API Gateway2
        /// </summary>
        /// <returns>Task<bool></bool></returns>
        public async Task<bool> MySingleTouchSendMessage()
        {
            // Bool wrapper: copies the result text into GlobalMessage, success or failure, so
            // SendString can show it, and returns Item1.
            Tuple<bool, string> retTuple = await SingleTouchSendMessage();
            string signinresult = retTuple.Item2;
            this.GlobalMessage = signinresult;

            if (retTuple.Item1 == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Two stages: get a token, then post STPEvents with it. Token failures return before any
        /// HTTP work; failures in the post stage clear the EventRecords of each event. The result
        /// is a (success, text) tuple.
        /// </summary>
        private async Task<Tuple<bool, string>> SendSTPMessage()
        {
            AuthenticationResult authResult = null;

            try
            {               
                // Silent acquisition uses the cached account chosen by GetUserByPolicy; the final
                // false means a cached token can be reused instead of forcing a refresh.
                authResult = await _clientApp.AcquireTokenSilentAsync(this.ApiScopes, GetUserByPolicy(_clientApp.Users, this.PolicySignUpSignIn), this.Authority, false);               
                string result = "Send1 ";

                if (authResult != null)
                {
                    result += "Name: " + authResult.User.Name + Environment.NewLine;
                    result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                    result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                }
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    // MsalUiRequiredException means no usable cached token, so this falls back to
                    // interactive acquisition, which shows a sign-in prompt.
                    authResult = await _clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(_clientApp.Users, this.PolicySignUpSignIn));

                    string result = "Send2 ";

                    if (authResult != null)
                    {
                        result += "Name: " + authResult.User.Name + Environment.NewLine;
                        result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                        result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    }
                }
                catch (MsalException msalex)
                {                    
                    // Only MsalException is handled for the interactive call; any other exception
                    // type thrown here leaves SendSTPMessage, because the sibling catch below does
                    // not cover exceptions raised inside this catch block, and reaches
                    // SingleTouchSendMessage's catch.
                    return new Tuple<bool, string>(false, "Error Acquiring Token: " + Environment.NewLine + GetExceptionDetails(msalex));
                }
            }
            catch (Exception ex)
            {                
                // Any other silent-acquisition error ends the send here, including a null
                // _clientApp or a FormatException from Base64UrlDecode while picking the account.
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently: " + Environment.NewLine + GetExceptionDetails(ex));
            }

            try
            {
                // authResult is null here only if the token calls returned null without throwing;
                // then the "Authentication failed..." text is returned.
                if (authResult != null)
                {
                    HttpClient httpClient;

                    // Three handler setups: through the proxy with optional proxy and server
                    // credentials, server credentials only, or library defaults.
                    if (UseProxy)
                    {
                        // Address and port are joined with a colon, so address A and port 8080
                        // give A:8080.
                        string proxyUri = string.Format("{0}:{1}", this.ProxyAddress, this.ProxyPort);
                        
                        
                        //Store your proxy credentials in a NetworkCredential instance (proxy server authentication)
                        NetworkCredential proxyCreds = null;

                        if (!string.IsNullOrEmpty(this.ProxyAuthUserID))
                            proxyCreds = new NetworkCredential(this.ProxyAuthUserID, this.ProxyAuthPassword);

                        // The false argument is BypassProxyOnLocal, so local addresses also go
                        // through the proxy. Without a proxy user ID the proxy uses the process's
                        // default credentials instead of proxyCreds.
                        WebProxy proxy = new WebProxy(proxyUri, false)
                        {
                            UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID),
                            Credentials = proxyCreds
                        };

                        // PreAuthenticate lets the handler send credentials up front on later
                        // requests instead of waiting for a challenge each time.
                        HttpClientHandler httpClientHandler = new HttpClientHandler
                        {
                            Proxy = proxy,
                            PreAuthenticate = true,
                            UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID)
                        };

                        // UseNetworkAuth mirrors a non-empty proxy user ID, so this sets the same
                        // user and password as server credentials; UseDefaultCredentials on the
                        // handler is false in that case.
                        if (UseNetworkAuth)
                            httpClientHandler.Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword); //NetworkCredential instance

                        httpClient = new HttpClient(httpClientHandler);
                    }
                    else if (UseNetworkAuth)
                    {
                        HttpClientHandler httpClientHandler = new HttpClientHandler
                        {                            
                            Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword) //NetworkCredential instance
                        };

                        httpClient = new HttpClient(httpClientHandler);
                    }
                    else
                        httpClient = new HttpClient();

                    // Process-wide setting: it applies to every later ServicePointManager
                    // connection in the process, not only this client, and is made before the
                    // first request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The bearer header from the acquired token goes on every request sent by this
                    // client.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                    string result = "Send3 ";

                    if (authResult != null)
                    {
                        result += "Name: " + authResult.User.Name + Environment.NewLine;
                        result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                        result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    }

                    // The list is serialised as a JSON array and posted; .Result blocks the
                    // calling thread until the response arrives.
                    var response = httpClient.PostAsJsonAsync(this.ApiEndPoint, this.STPEvents).Result;

                    string result2 = "Send4 ";

                    if (authResult != null)
                    {
                        result2 += "Name: " + authResult.User.Name + Environment.NewLine;
                        result2 += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                        result2 += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                    }

                    if (this.STPEvents != null)
                    {
                        // The batch is cleared as soon as the post returns, whatever the status
                        // code, so a rejected send needs its events added again before a retry.
                        this.STPEvents.Clear();
                    }

                    var responseContent = response.Content.ReadAsStringAsync().Result;

                    if (!response.IsSuccessStatusCode)
                    {
                        // The server text uses <br/> as a line break; both branches turn it into
                        // CRLF and prefix a status line.
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string retResponse = "Status: Send failed:\r\nLog Messages:\r\n " + responseContent;
                        return new Tuple<bool, string>(false, retResponse);
                    }
                    else
                    {
                        responseContent = responseContent.Replace("<br/>", "\r\n");
                        string retResponse = "Status: Success\r\nLog Messages:\r\n" + responseContent;
                        return new Tuple<bool, string>(true, retResponse);
                    }
                }
                else
                {
                    return new Tuple<bool, string>(false, "Authentication failed...");
                }
            }
            catch (Exception ex)
            {                
                // An exception after the token stage (handler setup, post or reading the body)
                // clears each event's EventRecords but keeps the events, so employer data stays
                // queued while employee data must be added again. If the post had already
                // returned, STPEvents is already empty and this loop does nothing.
                if (this.STPEvents != null)
                {
                    foreach (STPEventViewModel stpEvent in this.STPEvents)
                    {
                        if (stpEvent != null)
                        {
                            stpEvent.EventRecords.Clear();
                        }
                    }
                }

                // This label is used for every failure in the post stage, not only for token
                // errors.
                return new Tuple<bool, string>(false, "Error Acquiring Token Silently2: " + Environment.NewLine + GetExceptionDetails(ex));
            }
        }

        /// <summary>
        /// Sign-In User to STP API
        /// </summary>
        /// <returns>Task<bool></bool></returns>
        public async Task<bool> SignIn()
        {
            // Interactive sign-in with account selection against Authority. On success it sets
            // GlobalMessage and runs IsSignedIn to store the token summary in GlobalMessageT; that
            // tuple is discarded, so a silent-check failure there still returns true.
            try
            {
                UIBehavior behavior = UIBehavior.SelectAccount;
                // string.Empty means no extra query parameters and null means no extra scopes; the
                // account hint comes from GetUserByPolicy.
                AuthenticationResult authResult = await _clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(_clientApp.Users, this.PolicySignUpSignIn), behavior, string.Empty, null, this.Authority);

                string result = "Sign In ";

                if (authResult != null)
                {
                    result += "Name: " + authResult.User.Name + Environment.NewLine;
                    result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                    result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                this.GlobalMessage = GetExceptionDetails(ex);
                return false;
            }

            this.GlobalMessage = "Successfully signed in";
            await IsSignedIn();
            return true;
        }

        /// <summary>
        /// Sign-In User to STP API
        /// </summary>
        /// <returns>Task<bool></bool></returns>
        public async Task<Tuple<bool, string>> MySignIn()
        {
            // Removes every cached account before forcing a fresh login, so tokens from the
            // previous account are no longer in the cache. This check runs outside any try, so a
            // null _clientApp throws to the caller.
            if (_clientApp.Users.Any())
            {
                try
                {
                    // Clear out any other Users as only one Employer can be signed in at a time.
                    foreach (var user in _clientApp.Users)
                    {
                        // An MsalException during removal ends the loop; it is ignored and the
                        // forced login below still runs.
                        _clientApp.Remove(user);
                    }
                }
                catch (MsalException)
                {
                }                
            }

            try
            {
                // ForceLogin shows the credential prompt even when a session already exists.
                UIBehavior behavior = UIBehavior.ForceLogin;
                AuthenticationResult authResult = await _clientApp.AcquireTokenAsync(this.ApiScopes, GetUserByPolicy(_clientApp.Users, this.PolicySignUpSignIn), behavior, string.Empty, null, this.Authority);
            }
            catch (Exception ex)
            {
                // Only the failure text is returned; GlobalMessage is left alone here and
                // MySignIn2 copies the text into it.
                return new Tuple<bool, string>(false, GetExceptionDetails(ex));
            }

            return new Tuple<bool, string>(true, "Successfully signed in");
        }



        public async Task<bool> MySignIn2()
        {
            // Bool wrapper over MySignIn that stores the result text, success or failure, in
            // GlobalMessage.
            Tuple<bool, string> retTuple = await MySignIn();
            string signinresult = retTuple.Item2;
            this.GlobalMessage = signinresult;

            if (retTuple.Item1 == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public string SendString()
        {
            // Returns the last status text, which is null until some method first sets it.
            return GlobalMessage;
        }

        public string SendToken()
        {
            // Returns the token summary from the last successful IsSignedIn, or null if none has
            // succeeded yet.
            return GlobalMessageT;
        }

        public void Resettring()
        {
            // Clears only GlobalMessage; GlobalMessageT and the event batch are kept.
            this.GlobalMessage = "";
        }

        public bool SendSigninBool()
        {
            // Returns true without checking any state.
            return true;
        }

        /// <summary>
        /// Checks if currently logged-in
        /// </summary>
        /// <returns>Task<bool></returns>
        public async Task<Tuple<bool, string>> IsSignedIn()
        {
            
            AuthenticationResult authResult;
            try
            {
                
                // Signed in means a token can be obtained silently for the policy's account; no
                // prompt is shown here.
                authResult = await _clientApp.AcquireTokenSilentAsync(this.ApiScopes, GetUserByPolicy(_clientApp.Users, this.PolicySignUpSignIn), this.Authority, false);
                string result = "IsSigned in  = ";

                if (authResult != null)
                {
                    result += "Name: " + authResult.User.Name + Environment.NewLine;
                    result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                    result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
                }
            }
            catch (MsalUiRequiredException ex)
            {
                // MsalUiRequiredException is the expected not-signed-in case; the message embeds
                // the full exception text, stack trace included.
                return new Tuple<bool, string>(false, $"No User Logged In:{Environment.NewLine}{ex}");
            }
            catch (Exception ex)
            {
                return new Tuple<bool, string>(false, $"Error Acquiring Token Silently:{Environment.NewLine}{ex}");
            }

            if (authResult != null)
            {
                // Success stores the summary in GlobalMessageT for SendToken and returns the same
                // text in the tuple.
                this.GlobalMessageT = DisplayBasicTokenInfo(authResult);
                return new Tuple<bool, string>(true, $"{DisplayBasicTokenInfo(authResult)}");
            }
            else
            {
                return new Tuple<bool, string>(false, "No User Logged In:");
            }
        }

        /// <summary>
        /// Checks if currently logged-in
        /// </summary>
        /// <returns>Task<bool></returns>
        public async Task<bool> MyIsSignedIn()
        {
            // Bool wrapper over IsSignedIn that stores the result text in GlobalMessage and
            // returns Item1.
            Tuple<bool, string> retTuple = await IsSignedIn();
            string signinresult = retTuple.Item2;
            this.GlobalMessage = signinresult;

            if (retTuple.Item1 == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Signs-out currently being used UN/PW
        /// </summary>
        /// <param name="result"></param>
        public void SignOut(ref string result)
        {
            // Removes all cached accounts, not only the policy's account. result is written only
            // when accounts exist, so with none cached the caller's value is left unchanged.
            if (_clientApp.Users.Any())
            {
                try
                {
                    foreach (var user in _clientApp.Users)
                    {
                        _clientApp.Remove(user);
                    }

                    this.GlobalMessage = "Successfully signed out.";
                    result = "Successfully signed out.";
                }
                catch (MsalException ex)
                {
                    this.GlobalMessage = "Error signing-out user: " + ex.Message;
                    result = "Error signing-out user: " + ex.Message;
                }
            }
            this.GlobalMessage = "Successfully signed out.";
        }

        /// <summary>
        /// This method used during CITE testing 
        /// </summary>
        /// <returns></returns>
        public async Task Send()
        {
            // Endpoint defaults to this constant, but the STP_SANDBOX_API environment variable
            // replaces it when set.
            string ApiEndPoint = "https://sandbox-api.singletouch.com.au/api/STPEvent";
            ApiEndPoint = Environment.GetEnvironmentVariable("STP_SANDBOX_API") ?? ApiEndPoint;

            string[] ApiScopes = { "<client-id> openid" };
            string ClientId = "<client-id>";
            string Tenant = "singletouchsandbox.onmicrosoft.com";
            string PolicySignUpSignIn = "B2C_1_singletouch";
            string Authority = BaseAuthority.Replace("{tenant}", Tenant).Replace("{policy}", PolicySignUpSignIn);

            // Local client built without TokenCacheHelper, so it does not share accounts with
            // _clientApp; locals named like fields shadow them for the rest of the method.
            PublicClientApplication _clientApp = new PublicClientApplication(ClientId, Authority);

            UIBehavior behavior = UIBehavior.SelectAccount;
            // Prompts interactively on every call, with no silent attempt first.
            AuthenticationResult authResult = await _clientApp.AcquireTokenAsync(ApiScopes, GetUserByPolicy(_clientApp.Users, PolicySignUpSignIn), behavior, string.Empty, null, Authority);

            if (authResult != null)
            {
                HttpClient httpClient;

                // Proxy and credential settings still come from the instance fields set by
                // SingleTouchInit.
                if (UseProxy)
                {
                    string proxyUri = string.Format("{0}:{1}", this.ProxyAddress, this.ProxyPort);


                    //Store your proxy credentials in a NetworkCredential instance (proxy server authentication)
                    NetworkCredential proxyCreds = null;

                    if (!string.IsNullOrEmpty(this.ProxyAuthUserID))
                        proxyCreds = new NetworkCredential(this.ProxyAuthUserID, this.ProxyAuthPassword);

                    WebProxy proxy = new WebProxy(proxyUri, false)
                    {
                        UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID),
                        Credentials = proxyCreds
                    };

                    HttpClientHandler httpClientHandler = new HttpClientHandler
                    {
                        Proxy = proxy,
                        PreAuthenticate = true,
                        UseDefaultCredentials = string.IsNullOrEmpty(this.ProxyAuthUserID)
                    };

                    if (UseNetworkAuth)
                        httpClientHandler.Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword); //NetworkCredential instance

                    httpClient = new HttpClient(httpClientHandler);
                }
                else if(UseNetworkAuth)
                {
                    HttpClientHandler httpClientHandler = new HttpClientHandler
                    {
                        Credentials = new NetworkCredential(NwAuthUserID, NwAuthPassword) //NetworkCredential instance
                    };

                    httpClient = new HttpClient(httpClientHandler);
                }
                else
                    httpClient = new HttpClient();

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);

                // Posts the instance's STPEvents and, unlike SendSTPMessage, leaves the batch in
                // place afterwards; exceptions are not caught here and reach the awaiting caller.
                var response = httpClient.PostAsJsonAsync(ApiEndPoint, STPEvents).Result;

                var responseContent = response.Content.ReadAsStringAsync().Result;

                if (!response.IsSuccessStatusCode)
                {
                    // GetFriendlyResponse may set GlobalMessage itself on a parse failure; this
                    // assignment then replaces it, with the parse error text carried inside the
                    // formatted message.
                    this.GlobalMessage = string.Format("Send failed: Status: {0} Reason: {1} {2}", response.StatusCode, response.ReasonPhrase, GetFriendlyResponse(responseContent));
                }
                else
                {
                    this.GlobalMessage = "Success " + GetFriendlyResponse(responseContent);
                }
            }
            else
            {
                this.GlobalMessage = "Authentication failed...";
            }
        }

        #region Internal and static methods - not to resend

        /// <summary>
        /// Picks the first cached account whose identifier's first dot-separated segment,
        /// base64url-decoded, ends with the lower-cased policy name; returns null when none match
        /// or no accounts are cached. That null goes straight into the MSAL calls as the account.
        /// </summary>
        private IUser GetUserByPolicy(IEnumerable<IUser> users, string policy)
        {
            foreach (var user in users)
            {
                // Split on an identifier with no dot returns the whole identifier as segment 0. A
                // segment that is not valid base64 throws FormatException out of this method.
                string userIdentifier = Base64UrlDecode(user.Identifier.Split('.')[0]);
                // The comparison is case-sensitive on the decoded text: policy Abc becomes abc, so
                // a decoded segment xyz-abc matches while xyz-ABC does not.
                if (userIdentifier.EndsWith(policy.ToLower())) return user;
            }

            return null;
        }

        private string Base64UrlDecode(string s)
        {
            // Maps the URL-safe alphabet back to standard base64 before decoding.
            s = s.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 6 gets (4 - 2) % 4 = 2 equals signs, length 8
            // gets (4 - 0) % 4 = 0. Length 5 gets 3, which is not valid base64, so
            // FromBase64String throws FormatException.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            var byteArray = Convert.FromBase64String(s);
            // The decoded bytes are read as UTF-8 text.
            var decoded = Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
            return decoded;
        }

        /// <summary>
        /// Formats the user name, local expiry time and access token on three lines; a null result
        /// gives blank text.
        /// </summary>
        private string DisplayBasicTokenInfo(AuthenticationResult authResult)
        {
            string result = "";
            
            if (authResult != null)
            {
                result += "Name: " + authResult.User.Name + Environment.NewLine;
                result += string.Format("Token Expires: {0}", authResult.ExpiresOn.ToLocalTime()) + Environment.NewLine;
                result += "Access Token: " + authResult.AccessToken + Environment.NewLine;
            }
            return result;
        }
        
        /// <summary>
        /// Turns a JSON response body into status, log and info lines, with &lt;br/&gt; read as a
        /// newline. A parse error, or a null LogMessages or InfoMessages, lands in the catch, which
        /// stores the raw body with the exception messages in GlobalMessage and returns that same
        /// text.
        /// </summary>
        private string GetFriendlyResponse (string responseContent)
        {
            try
            {
                stpResponse httpError = JsonConvert.DeserializeObject<stpResponse>(responseContent);

                // DeserializeObject returns null for a JSON null body, which yields blank text
                // here.
                if (httpError != null)
                {
                    string retString = string.Format("Status: {0}\nLog Messages: {1}\nInfo Messages: {2}", httpError.StatusCode, httpError.LogMessages.Replace("<br/>", "\n"), httpError.InfoMessages.Replace("<br/>", "\n"));
                    
                    return retString;
                }
                else
                    return "";
            }
            catch (Exception ex)
            {
                // Example: body B with parse error message E and no inner exception gives "B E
                // [none]".
                this.GlobalMessage = string.Format("{0} {1} {2}", responseContent, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "[none]");

                return string.Format("{0} {1} {2}", responseContent, ex.Message, ex.InnerException != null ? ex.InnerException.Message : "[none]");
            }
        }
        #endregion

        /// <summary>
        /// Builds one line with the caller's method, line and file, the message, type, source,
        /// stack trace, target method and its declaring type, and up to three levels of inner
        /// messages. The caller-info attributes fill in the call site, so method, line and file
        /// point at the catch block that called this, not at the throw site.
        /// </summary>
        public static string GetExceptionDetails(Exception ex,
                                                 [CallerMemberName] string callingMethod = "",
                                                 [CallerFilePath] string callingFilePath = "",
                                                 [CallerLineNumber] int callingFileLineNumber = 0)
        {
            string msg = ex.Message;
            string exTypeFullName = ex.GetType().FullName;
            string exSource = ex.Source;
            string exStackTrace = ex.StackTrace;
            string exTargetSiteName = ex.TargetSite.Name;
            string exTargetSiteReflectedTypeName = ex.TargetSite.ReflectedType.Name;
            string exInnerExMsg = "";

            // Inner messages are joined with "; " down to three levels: A wrapping B wrapping C
            // wrapping D yields "B; C; D", and anything below D is left out.
            if (ex.InnerException != null)
            {
                exInnerExMsg = ex.InnerException.Message;

                if (ex.InnerException.InnerException != null)
                {
                    exInnerExMsg += "; " + ex.InnerException.InnerException.Message;

                    if (ex.InnerException.InnerException.InnerException != null)
                    {
                        exInnerExMsg += "; " + ex.InnerException.InnerException.InnerException.Message;
                    }
                }
            }

            // Slots 3 to 9 follow the order of the locals above; the message is the only value in
            // parentheses.
            string returnException = string.Format("Exception (Method {0} Line {1} File {2}): ({3}) {4} {5} {6} {7} {8} {9}",
                                                    callingMethod, callingFileLineNumber, callingFilePath, msg, exTypeFullName, exSource,
                                                    exStackTrace, exTargetSiteName, exTargetSiteReflectedTypeName, exInnerExMsg);

            return returnException;
        }

        /// <summary>
        /// Empty body: disposing changes no field and releases nothing.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
