/*
 * Plain data holders for a payroll event report, with no behaviour beyond setting up empty lists.
 * An STPEventViewModel carries the event-level organisation, agent and declaration fields plus a
 * list of STPEventEmpViewModel records, one per payee. Each payee record holds identity, address,
 * period, amounts and indicator fields, and owns three child lists of ETPItem, AllowanceItem and
 * DeductionItem. Callers fill these objects by setting properties and adding to the lists after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace STPSendLibrary
{
    /// <summary>
    /// One payee's record within an event; nearly every scalar is nullable, so a field that was
    /// never supplied stays null rather than reading as zero, false or a date.
    /// </summary>
    public class STPEventEmpViewModel
    {
        public string PayeePayrollID { get; set; }
        public string PayeeTFN { get; set; }
        public string ContractorABN { get; set; }
        public string PayeeFamilyName { get; set; }
        public string PayeeFirstName { get; set; }
        public string PayeeOtherName { get; set; }
        /// <summary>
        /// A null date means unset, unlike the non-nullable dates on ETPItem and the event, which
        /// default to DateTime.MinValue.
        /// </summary>
        public DateTime? PayeeDateOfBirth { get; set; }
        public DateTime? PayeeCommencementDate { get; set; }
        public DateTime? PayeeCessationDate { get; set; }
        public string PayeeAddressLine1 { get; set; }
        public string PayeeAddressLine2 { get; set; }
        public string PayeeSuburb { get; set; }
        public string PayeeState { get; set; }
        public string PayeePostcode { get; set; }
        public string PayeeCountry { get; set; }
        public string PayeeEmail { get; set; }
        public string PayeePhone { get; set; }
        public DateTime? PeriodStartDate { get; set; }
        public DateTime? PeriodEndDate { get; set; }
        /// <summary>
        /// Nullable bools have three states, so code reading these must handle null separately from
        /// false.
        /// </summary>
        public bool? FinalEventIndicator { get; set; }
        /// <summary>
        /// Nullable doubles keep "not reported" (null) distinct from a reported amount of 0.0.
        /// </summary>
        public double? SuperGuaranteeAmount { get; set; }
        public double? OTEAmount { get; set; }
        public double? ReportableEmployerSuperContribution { get; set; }
        public string PayeeLumpSumPaymentAType { get; set; }
        public double? PayeeLumpSumPaymentA { get; set; }
        public double? PayeeLumpSumPaymentB { get; set; }
        public double? PayeeLumpSumPaymentD { get; set; }
        public double? PayeeLumpSumPaymentE { get; set; }
        public double? PayeeRFBTaxableAmount { get; set; }
        public double? PayeeRFBExemptAmount { get; set; }
        public double? PayeeOtherSpecifiedGrossPayments { get; set; }
        public double? PayeeTotalOtherSpecifiedPaymentsPAYGWAmount { get; set; }
        public double? PayeeVoluntaryAgreementGrossPayment { get; set; }
        public double? PayeeVoluntaryAgreementPAYGWAmount { get; set; }
        public double? PayeeGrossPaymentsJPDAForeignEmployment { get; set; }
        public double? PayeeTotalFEIJPDAPAYGWAmount { get; set; }
        public double? PayeeJPDAFEIForeignTaxPaid { get; set; }
        public double? PayeeGrossPayments { get; set; }
        public double? PayeeCDEPPaymentAmount { get; set; }
        public double? PayeeTotalINBPAYGWAmount { get; set; }
        public double? PayeeExemptForeignIncomeAmount { get; set; }
        public double? PayeeLabourHireGrossPayment { get; set; }
        public double? PayeeTotalLabourHirePAYGWAmount { get; set; }
        public double? PayeeForeignEmploymentIncomeForeignTaxPaid { get; set; }
        public double? PayeeTotalFEIPAYGWAmount { get; set; }
        public double? PayeeGrossPaymentsForeignEmployment { get; set; }
        public double? PayeeWorkingHolidayMakerGrossPayment { get; set; }
        public double? PayeeWorkingHolidayMakerPAYGWAmount { get; set; }
        public double? PayeeSpecifiedByRegulationAmount { get; set; }
        public double? PayeeSpecifiedByRegulationPAYG { get; set; }
        public string PayeeEmploymentTypeCode { get; set; }
        public string PayeeResidencyStatus { get; set; }
        public bool? PayeeTaxFreeThresholdClaimed { get; set; }
        public bool? PayeeHELPIndicator { get; set; }
        public bool? PayeeStudentLoanIndicator { get; set; }
        public bool? PayeeTradeSupportLoanIndicator { get; set; }
        public DateTime? PayeeDeclarationDate { get; set; }
        public bool? PayeeDeclarationAcceptanceIndicator { get; set; }

        /// <summary>
        /// With private setters, callers can only add to or clear these lists, not replace them, so
        /// they stay non-null for the object's lifetime.
        /// </summary>
        public List<AllowanceItem> PayeeAllowances { get; private set; }
        public List<DeductionItem> PayeeDeductions { get; private set; }

        public STPEventEmpViewModel()
        {
            // ETPItems is declared below the constructor but is created here with the other two
            // lists, so every new record starts with three empty lists.
            ETPItems = new List<ETPItem>();
            PayeeAllowances = new List<AllowanceItem>();
            PayeeDeductions = new List<DeductionItem>();
        }

        public List<ETPItem> ETPItems { get; private set; }
    }

    /// <summary>
    /// One entry in a payee's ETPItems list; its fields are not nullable, so an unset date reads as
    /// DateTime.MinValue and unset amounts as 0.0.
    /// </summary>
    public class ETPItem
    {
        public ETPItem()
        {
        }
        public string ETPCode { get; set; }
        public DateTime PayeeETPPaymentDate { get; set; }
        public double PayeeTerminationPaymentTaxFreeComponent { get; set; }
        public double PayeeTerminationTaxableComponent { get; set; }
        public double PayeeTotalETPPAYGWAmount { get; set; }
    }

    /// <summary>
    /// One entry in a payee's PayeeAllowances list; an unset amount reads as 0.0 and unset strings
    /// as null.
    /// </summary>
    public class AllowanceItem
    {
        public AllowanceItem()
        {

        }
        public double AllowanceAmount { get; set; }
        public string AllowanceDescription { get; set; }
        public string AllowanceType { get; set; }
    }

    /// <summary>
    /// One entry in a payee's PayeeDeductions list, with the same defaults: 0.0 for the amount and
    /// null for the type.
    /// </summary>
    public class DeductionItem
    {
        public DeductionItem()
        {

        }
        public double DeductionAmount { get; set; }
        public string DeductionType { get; set; }
    }

    /// <summary>
    /// Event-level header that groups payee records under one organisation, payment date and set of
    /// declaration details.
    /// </summary>
    public class STPEventViewModel
    {
        public int RecordID { get; set; }
        public int CompanyID { get; set; }
        public DateTime EventDate { get; set; }
        public DateTime PaymentDate { get; set; }
        public string OrgName { get; set; }
        public string OrgABN { get; set; }
        public string PayrollGroupID { get; set; }
        /// <summary>
        /// These are non-nullable, so an event built without them carries 0.0 rather than a missing
        /// value.
        /// </summary>
        public double EmployerPeriodW1 { get; set; }
        public double EmployerPeriodW2 { get; set; }
        public string ProductID { get; set; }
        /// <summary>
        /// The two flags are set independently; nothing in this class checks how they combine.
        /// </summary>
        public bool IsFullFileReplacement { get; set; }
        public bool IsUpdate { get; set; }
        public string PayrollTrxID { get; set; }
        public string BranchID { get; set; }
        public string BMSID { get; set; }
        public string RegisteredAgentABN { get; set; }
        public string RegisteredAgentNumber { get; set; }
        public string RegisteredAgentDecAcceptedBy { get; set; }
        public string RegisteredAgentEmail { get; set; }
        public string RegisteredAgentPhone { get; set; }
        public string DeclarationAcceptedBy { get; set; }

        /// <summary>
        /// Unlike the payee lists, this has a public setter, so a caller can replace the list or
        /// set it to null after construction.
        /// </summary>
        public List<STPEventEmpViewModel> EventRecords { get; set; }

        public STPEventViewModel()
        {
            // Creates the list here so a new event starts with zero records instead of null.
            EventRecords = new List<STPEventEmpViewModel>();
        }
    }
}
