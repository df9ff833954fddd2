// A payroll program's part: one employer's pay event with two employees, signed in and sent.
// Usage: STPSendExample [STP API endpoint] [token cache folder]
using System;
using System.IO;
using STPSendLibrary;

// Builds one employer's pay event with two employees through a single STPSend object, then signs
// in, checks the sign-in and sends the event. The setup calls are chained with &&, so the first
// call that returns false skips every later one, and whatever it wrote into error through ref is
// printed with exit code 1. The three async steps also stop at the first false, but SendString is
// printed after each step either way. Sign-out runs whenever setup succeeded, and the exit code is
// 0 only if all three async steps returned true.
string apiEndPoint = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/STPEvent";
// The token cache folder defaults to a fixed subfolder of the temp folder, so later runs find the
// same cache.
string dsfPath = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "STPSendExample");
// CreateDirectory leaves an existing folder as it is, so this is harmless on reruns.
Directory.CreateDirectory(dsfPath);

const string abn = "51824753556";
var stp = new STPSend();
string error = null;

// Order matters in this chain: init comes first, then the pay event, then each employee's payment
// record before the wage, super, allowance and deduction calls that use the same employee id. The
// pay-run id is "PAY-" plus today's date as yyyyMMdd, so two runs on the same day get the same id.
// Each pay period runs from 13 days ago to today, which is 14 days counting both ends.
bool ok = stp.SingleTouchInit(apiEndPoint, new[] { "https://payrolltenant.onmicrosoft.com/api/read" }, "client-id",
              "payrolltenant.onmicrosoft.com", "B2C_1_SignUpSignIn", true, "Jane Payroll",
              false, null, null, null, null, dsfPath, ref error)
          && stp.SingleTouchAddPayEvent(abn, "Acme Pty Ltd", "BR1", "BMS1", "PG1", 4200.00m, 850.00m, "PROD1",
              DateTime.Today, DateTime.Today, "PAY-" + DateTime.Today.ToString("yyyyMMdd"), false, false, true, "Jane Payroll", ref error)
          && stp.SingleTouchAddPayEventEmployeePayment(abn, "E1", "123456782", null, "Citizen", "Sam", null,
              new DateTime(1990, 5, 17), new DateTime(2020, 1, 6), null, "1 George St", null, "Sydney", "NSW", "2000", "au",
              "sam@example.com", "0400000000", DateTime.Today.AddDays(-13), DateTime.Today, false, ref error)
          && stp.SingleTouchAddPayEventEmployeeWageAmounts(abn, "E1", 52000m, 9800m, 0m, 0m, 0m, 0m, 0m, 0m, ref error)
          && stp.SingleTouchAddPayEventEmployeeSuperAmounts(abn, "E1", 5720m, 0m, 52000m, ref error)
          && stp.SingleTouchAddPayEventEmployeeAllowance(abn, "E1", "CD", "Car allowance", 1200m, ref error)
          && stp.SingleTouchAddPayEventEmployeeDeduction(abn, "E1", "F", 260m, ref error)
          && stp.SingleTouchAddPayEventEmployeePayment(abn, "E2", "876543218", null, "Smith", "Alex", null,
              new DateTime(1985, 9, 2), new DateTime(2018, 3, 12), null, "5 Queen St", null, "Brisbane", "QLD", "4000", "au",
              "alex@example.com", "0400000001", DateTime.Today.AddDays(-13), DateTime.Today, false, ref error)
          && stp.SingleTouchAddPayEventEmployeeWageAmounts(abn, "E2", 61000m, 12900m, 0m, 0m, 0m, 0m, 0m, 0m, ref error)
          && stp.SingleTouchAddPayEventEmployeeSuperAmounts(abn, "E2", 6710m, 1000m, 61000m, ref error);
if (!ok)
{
    Console.WriteLine(error);
    return 1;
}

// ok is reassigned here, so only the three async results decide the exit code.
ok = await stp.MySignIn2();
Console.WriteLine(stp.SendString());
ok = ok && await stp.MyIsSignedIn();
Console.WriteLine(stp.SendString());
ok = ok && await stp.MySingleTouchSendMessage();
Console.WriteLine(stp.SendString());

string signOut = null;
// SignOut reports through a ref string and runs even when sending failed.
stp.SignOut(ref signOut);
Console.WriteLine(signOut);
return ok ? 0 : 1;
