/*
 * Unit tests of how STPSend builds pay events in memory. Each test starts a fresh session through
 * Session.Start, adds an event and payees with Session's fixed values, then calls the add methods
 * directly and reads the view models back from STPEvents. They show that a second event for the
 * same ABN updates the existing one, and that repeating a payroll ID updates one payee. They also
 * show that amounts given before the payment record stay with that payee, and that adds fail with
 * an error when no event exists or an item repeats.
 */
using System;
using Xunit;

namespace STPSendLibrary.Tests
{
    public class PayEventTests
    {
        /// <summary>
        /// The second SingleTouchAddPayEvent uses the same ABN, so it changes the existing event
        /// instead of adding one. Every field passed is overwritten, and the first flag, true here
        /// and false in Session.AddEvent, is read back as IsUpdate.
        /// </summary>
        [Fact]
        public void AddPayEventAddsTheEmployersEventThenUpdatesIt()
        {
            STPSend stp = Session.Start();
            string error = null;

            Assert.True(Session.AddEvent(stp, "PAY-1", ref error), error);
            STPEventViewModel stpEvent = Assert.Single(stp.STPEvents);
            // The decimal amounts 1500.50m and 300.25m come back as the doubles 1500.50 and
            // 300.25.
            Assert.Equal((Session.ABN, "Acme Pty Ltd", "PAY-1", 1500.50, 300.25, "Jane Payroll"),
                (stpEvent.OrgABN, stpEvent.OrgName, stpEvent.PayrollTrxID, stpEvent.EmployerPeriodW1, stpEvent.EmployerPeriodW2, stpEvent.DeclarationAcceptedBy));

            Assert.True(stp.SingleTouchAddPayEvent(Session.ABN, "Acme Renamed", "BR1", "BMS1", "PG1", 2000m, 400m, "PROD1",
                new DateTime(2026, 12, 8), new DateTime(2026, 12, 10), "PAY-2", true, false, true, "Jane Payroll", ref error), error);
            // Assert.Same checks that the view model kept from the first add is still the very
            // object in the list, so the update happened in place.
            Assert.Same(stpEvent, Assert.Single(stp.STPEvents));
            Assert.Equal(("Acme Renamed", "PAY-2", 2000.0, 400.0, true),
                (stpEvent.OrgName, stpEvent.PayrollTrxID, stpEvent.EmployerPeriodW1, stpEvent.EmployerPeriodW2, stpEvent.IsUpdate));
        }

        /// <summary>
        /// Both calls use payroll ID E1, so the second updates the same record: the family name
        /// ends as Smith, and the other values are the fixed ones from Session.AddPayee.
        /// </summary>
        [Fact]
        public void AddEmployeePaymentAddsThePayeeOnceAndUpdatesIt()
        {
            STPSend stp = Session.Start();
            string error = null;
            Session.AddEvent(stp, "PAY-1", ref error);

            Assert.True(Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error), error);
            Assert.True(Session.AddPayee(stp, "E1", "123456782", "Smith", ref error), error);

            STPEventEmpViewModel payee = Assert.Single(stp.STPEvents[0].EventRecords);
            Assert.Equal(("E1", "123456782", "Smith", "Sam", "2000", new DateTime(2026, 11, 17), new DateTime(2026, 11, 30), false),
                (payee.PayeePayrollID, payee.PayeeTFN, payee.PayeeFamilyName, payee.PayeeFirstName, payee.PayeePostcode,
                 payee.PeriodStartDate.Value, payee.PeriodEndDate.Value, payee.FinalEventIndicator.Value));
        }

        /// <summary>
        /// Every amount method is given distinct numbers, so a value written to the wrong field
        /// shows up as a mismatch below.
        /// </summary>
        [Fact]
        public void AmountsLandOnThePayeesFields()
        {
            STPSend stp = Session.Start();
            string error = null;
            Session.AddEvent(stp, "PAY-1", ref error);
            Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error);
            string abn = Session.ABN;

            Assert.True(stp.SingleTouchAddPayEventEmployeeAllowance(abn, "E1", "CD", "Cars", 120m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeDeduction(abn, "E1", "F", 50m, ref error), error);
            // The eight amounts land in the order asserted below: gross, PAYGW on gross, CDEP,
            // exempt foreign income, the two RFB amounts, then other specified payments and their
            // PAYGW.
            Assert.True(stp.SingleTouchAddPayEventEmployeeWageAmounts(abn, "E1", 1000m, 200m, 1m, 2m, 3m, 4m, 5m, 6m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeSuperAmounts(abn, "E1", 95m, 10m, 900m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeBusinessAndPersonalServicesIncomeAmounts(abn, "E1", 70m, 7m, ref error), error);
            // Foreign employment takes gross, PAYGW, then foreign tax paid, while the JPDA call
            // below takes gross, foreign tax paid, then PAYGW; the asserts follow each call's own
            // order.
            Assert.True(stp.SingleTouchAddPayEventEmployeeForeignEmploymentIncomeAmounts(abn, "E1", 80m, 8m, 0.8m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeJointPetroleumDevelopmentAreaAmounts(abn, "E1", 90m, 0.9m, 9m, ref error), error);
            // Amount B is given as 0m and is read back as null, while A, D and E keep 11, 13 and
            // 14.
            Assert.True(stp.SingleTouchAddPayEventEmployeeLumpSumAmounts(abn, "E1", "R", 11m, 0m, 13m, 14m, ref error), error);
            // Of the five flags, the first four are read back as tax-free threshold, HELP, trade
            // support loan and student loan, and the last as declaration acceptance; the date is
            // not checked.
            Assert.True(stp.SingleTouchAddPayEventEmployeeOnboarding(abn, "E1", "F", "R", true, false, true, false, new DateTime(2020, 1, 6), true, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment(abn, "E1", "R", new DateTime(2026, 11, 30), 15m, 16m, 17m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeVoluntaryAgreementAmounts(abn, "E1", 18m, 1.8m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeWorkingHolidayMakerAmounts(abn, "E1", 19m, 1.9m, ref error), error);

            STPEventEmpViewModel p = stp.STPEvents[0].EventRecords[0];
            AllowanceItem allowance = Assert.Single(p.PayeeAllowances);
            Assert.Equal(("CD", "Cars", 120.0), (allowance.AllowanceType, allowance.AllowanceDescription, allowance.AllowanceAmount));
            DeductionItem deduction = Assert.Single(p.PayeeDeductions);
            Assert.Equal(("F", 50.0), (deduction.DeductionType, deduction.DeductionAmount));
            Assert.Equal(new double?[] { 1000, 200, 1, 2, 3, 4, 5, 6 },
                new[] { p.PayeeGrossPayments, p.PayeeTotalINBPAYGWAmount, p.PayeeCDEPPaymentAmount, p.PayeeExemptForeignIncomeAmount,
                        p.PayeeRFBTaxableAmount, p.PayeeRFBExemptAmount, p.PayeeOtherSpecifiedGrossPayments, p.PayeeTotalOtherSpecifiedPaymentsPAYGWAmount });
            Assert.Equal(new double?[] { 95, 10, 900 }, new[] { p.SuperGuaranteeAmount, p.ReportableEmployerSuperContribution, p.OTEAmount });
            Assert.Equal(new double?[] { 70, 7 }, new[] { p.PayeeLabourHireGrossPayment, p.PayeeTotalLabourHirePAYGWAmount });
            Assert.Equal(new double?[] { 80, 8, 0.8 },
                new[] { p.PayeeGrossPaymentsForeignEmployment, p.PayeeTotalFEIPAYGWAmount, p.PayeeForeignEmploymentIncomeForeignTaxPaid });
            Assert.Equal(new double?[] { 90, 0.9, 9 },
                new[] { p.PayeeGrossPaymentsJPDAForeignEmployment, p.PayeeJPDAFEIForeignTaxPaid, p.PayeeTotalFEIJPDAPAYGWAmount });
            // A lump sum of nought is left out.
            Assert.Equal("R", p.PayeeLumpSumPaymentAType);
            Assert.Equal(new double?[] { 11, null, 13, 14 },
                new[] { p.PayeeLumpSumPaymentA, p.PayeeLumpSumPaymentB, p.PayeeLumpSumPaymentD, p.PayeeLumpSumPaymentE });
            Assert.Equal(("F", "R", true, false, true, false, true),
                (p.PayeeEmploymentTypeCode, p.PayeeResidencyStatus, p.PayeeTaxFreeThresholdClaimed.Value, p.PayeeHELPIndicator.Value,
                 p.PayeeTradeSupportLoanIndicator.Value, p.PayeeStudentLoanIndicator.Value, p.PayeeDeclarationAcceptanceIndicator.Value));
            // One termination payment gives one ETPItem with its code and three amounts; its
            // payment date is not asserted.
            ETPItem etp = Assert.Single(p.ETPItems);
            Assert.Equal(("R", 15.0, 16.0, 17.0),
                (etp.ETPCode, etp.PayeeTerminationPaymentTaxFreeComponent, etp.PayeeTerminationTaxableComponent, etp.PayeeTotalETPPAYGWAmount));
            Assert.Equal(new double?[] { 18, 1.8, 19, 1.9 },
                new[] { p.PayeeVoluntaryAgreementGrossPayment, p.PayeeVoluntaryAgreementPAYGWAmount,
                        p.PayeeWorkingHolidayMakerGrossPayment, p.PayeeWorkingHolidayMakerPAYGWAmount });
        }

        /// <summary>
        /// The allowance and super amounts name payee E1 before any payment record exists for it.
        /// The later AddPayee fills in that same record, so one record holds all three values.
        /// </summary>
        [Fact]
        public void AmountsBeforeThePaymentRecordAreKeptForThatPayee()
        {
            STPSend stp = Session.Start();
            string error = null;
            Session.AddEvent(stp, "PAY-1", ref error);

            Assert.True(stp.SingleTouchAddPayEventEmployeeAllowance(Session.ABN, "E1", "CD", "Cars", 120m, ref error), error);
            Assert.True(stp.SingleTouchAddPayEventEmployeeSuperAmounts(Session.ABN, "E1", 95m, 10m, 900m, ref error), error);
            Assert.True(Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error), error);

            STPEventEmpViewModel p = Assert.Single(stp.STPEvents[0].EventRecords);
            Assert.Equal(("123456782", 120.0, 95.0), (p.PayeeTFN, Assert.Single(p.PayeeAllowances).AllowanceAmount, p.SuperGuaranteeAmount.Value));
        }

        /// <summary>
        /// This STPSend never runs SingleTouchInit, and the add fails with the event-is-null error
        /// rather than anything about setup.
        /// </summary>
        [Fact]
        public void AddsFailWithoutAnEventAndOnRepeatedItems()
        {
            string error = null;
            Assert.False(Session.AddEvent(new STPSend(), "PAY-1", ref error));
            Assert.Contains(STPSend.STPExceptionSTPEventIsNull, error);

            STPSend stp = Session.Start();
            error = null;
            // A session with no event yet refuses a payee, and SendString then returns the same
            // error text.
            Assert.False(Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error));
            Assert.Contains(STPSend.STPExceptionSTPEventIsNull, error);
            Assert.Contains(STPSend.STPExceptionSTPEventIsNull, stp.SendString());

            Session.AddEvent(stp, "PAY-1", ref error);
            Session.AddPayee(stp, "E1", "123456782", "Citizen", ref error);
            error = null;
            Assert.True(stp.SingleTouchAddPayEventEmployeeDeduction(Session.ABN, "E1", "F", 50m, ref error), error);
            // A deduction of a type already present fails whatever its amount, here 60 after 50.
            Assert.False(stp.SingleTouchAddPayEventEmployeeDeduction(Session.ABN, "E1", "F", 60m, ref error));
            Assert.Contains("EmployeeDeduction item of type F already exists. Employee: E1", error);

            error = null;
            var paid = new DateTime(2026, 11, 30);
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment(Session.ABN, "E1", "R", paid, 1m, 2m, 3m, ref error), error);
            // The same ETP code with a later payment date is accepted, but the first date again
            // fails, so the repeat check takes in the date and not the code alone; two items
            // remain.
            Assert.True(stp.SingleTouchAddPayEventEmployeeTerminationPayment(Session.ABN, "E1", "R", paid.AddDays(1), 1m, 2m, 3m, ref error), error);
            Assert.False(stp.SingleTouchAddPayEventEmployeeTerminationPayment(Session.ABN, "E1", "R", paid, 4m, 5m, 6m, ref error));
            Assert.Contains("EmployeeETP item of type R already exists. Employee: E1", error);
            Assert.Equal(2, stp.STPEvents[0].EventRecords[0].ETPItems.Count);
        }
    }
}
