/*
 * Stores three Settings rows through parameterized INSERTs. Two of them hold protected copies of
 * embedded Base64 literals, under certificateFingerprints and certificateFingerprintsSignature.
 * The third, lastCertificateCheck, holds the time the update runs.
 */
using TorneTor.Common.Config;
using TorneTor.Utils;
using System;
using System.Collections.Generic;

namespace TorneTor.Persistence.Db.Update.Scripts
{
   [DbUpdateVersion(17)]
    public class V17InsertFingerprints : DbUpdate
    {
        /// <summary>
        /// Unlike V19 these are plain INSERTs, so if Settings has a uniqueness rule on key, an
        /// existing row with the same key makes this update fail.
        /// </summary>
        public override void Run()
        {
            // Both literals must be valid Base64. Otherwise Convert.FromBase64String throws
            // FormatException, which aborts this update and rolls back its transaction.
            string fingerprintsString = "ewogICAgImZpbmdlcnByaW50cyI6IFsKICAgICAgICAiMDggYmEgYjQgYWUgOWQgZGYgYzIgZDQgMmYgZTMgOTIgZGQgNGUgNDUgYTggN2YgZmUgZmUgODAgYjAiLAogICAgICAgICIwYiBiYiAxYyAyMyBiYyBlOCA3NyBjMCAyZCA3ZSAyYiBjZiBjNyA4NyA4NyA5YiA1MSA0ZiA1NyA5NSIsCiAgICAgICAgIjE3IDM0IGE3IGQ0IGRlIGYzIGJhIDQ2IDc5IDI5IGVjIDAwIDI3IDM5IGE3IDhjIGIyIGJhIDQ2IDNiIiwKICAgICAgICAiMTkgZmIgZWYgYWEgZDcgOTAgZDEgZmEgMDIgNmEgOWYgNTIgY2QgYzcgNjIgMGMgMGIgMzQgZjIgMjMiLAogICAgICAgICI0YiBkNCA5YiA2NSBmMSBjNiBiNCAxMSBhOSBmNCAzNCA3YiA0MiA5NCA3NyA0YyA2NiA2YSBjMyBhNSIsCiAgICAgICAgIjYxIDg3IDJmIDE5IDE0IGZiIDc4IGE2IDgxIDJhIDIyIDc5IDU5IDZlIGZjIDlmIDExIGZmIGJiIDdjIiwKICAgICAgICAiNjMgNTUgM2YgZmYgNmMgNGQgYjEgYWQgMDQgNjcgMDQgMGMgZjUgZTUgY2IgMjEgMTAgNTIgYzAgYzkiLAogICAgICAgICI2YiA3YyAzZiBiMSBkMCBlMyBiZSAyMiA0NSA2YSA3MCAzMyA3OCBmZCBlOCBiMiAzOCA3MCAwOCBlMiIsCiAgICAgICAgIjkwIDNlIGI4IGRiIGNjIDE4IGJhIDdlIDJkIGNlIDEyIDA1IDBkIGE2IDViIGNjIDlkIGU5IDgxIGFjIiwKICAgICAgICAiOTcgMjMgYjAgYjAgNGYgNWIgNjggODQgNjIgMDMgMGUgMzEgNDUgYjIgMTUgN2EgNWIgOGUgNGEgNjUiLAogICAgICAgICI5OSA5MCA3OCA1MyBkZSA3MyAzNSBiMyBjZiBiMiBhMCBmOCAxMCBiMSBmMyBkMiAyOSA1ZSA4NiBkNyIsCiAgICAgICAgImE0IDNiIDc3IGFhIGI1IGM5IGQyIDlmIDA5IGRmIGY1IGFhIDc2IGZmIDIyIDIyIDU5IGZjIGI0IDZiIiwKICAgICAgICAiYTUgOTUgMjggZDEgNWYgZTAgYWIgZmUgM2QgMjEgMzggMjkgYmQgYmIgNTUgNmEgZjMgYWQgYzQgYWYiLAogICAgICAgICJjNiA3OSAzOCA2NSA5YiA1MiBjOCA0MyAwNyA1ZSA3NSAxMSAzYSA3YSA0NyBlYiA4NiBiMSA2MiA4NyIsCiAgICAgICAgImNkIDQyIDM4IDBlIGJjIDZkIDVkIDg1IDFjIDcxIGExIDAzIDliIGY0IDdmIGUzIDVjIDhlIGZmIDU5IiwKICAgICAgICAiZDQgMzAgMTkgMmQgYmEgOWYgY2YgMTIgMmEgODMgMTkgNjkgZjkgNzggODQgZjUgNmMgNTUgNWEgMDUiLAogICAgICAgICJkNyAzYiA2YiBlMyBhMiA5NSA3MyBhMSBlZiBjZSAxMyBiNyBkYSAyMiBmZSBiNSA0NyBjMCAwNyA0MSIsCiAgICAgICAgImY2IDllIDgwIDlmIGViIGNhIGQzIDFmIDEzIDY1IGZmIDk1IGM3IGRmIGJmIDdhIDNmIDJiIDRmIDY0IiwKICAgICAgICAiZjYgYjMgZDcgNTggMWIgOGYgNzggOTAgNjcgYWQgYWQgNTAgNmUgNzEgNzQgNzUgZDYgYWQgODAgZjAiLAogICAgICAgICJmYSBjNCBmNiAwMiA4ZCAxOSAxNSBmMyAyMCBkMyBjZiAxNiBmNCA5NCA3MiA5YSA2MSBhMCA4YiAzNyIKICAgIF0sCiAgICAidGltZXN0YW1wIjogIjIwMjAtMDMtMTBUMTc6MDI6MzEuMDAwIgp9";
            string fingerprintsSignatureString = "iTkik3BQfKSSC0aE87NTyOyF1XIIIFIng6/BrvSJ+9vsHrMDwY14gXVYxk2UmxVfXVtI5i/jyxM5T5ntywT2J/4s7UWmls0lmLnTQPLPvUKzcYbPnmT4xjweEE7O8nXVNBSXP/hw+u9yE+RRv1wUxSYdYVcUFPmHUVUGWizXrzYt2ew+6qe2yGo02MsnI5mwioWnJbmYqHx6qG83qiq+7Obs5H+F5RpWAKdk6MJtGhJFdqUCEHvQHSJtSHfKc2cqaFkgxBkn/pCeAe4bcG7t3TqhcD4aAAgT0auOhHKJa22N/TN186ZOJXYGWa23Dk/jqH8/DiChIPfHXldRFnB7Mw==";

            // Decodes the literal to bytes, passes them through DataProtectionUtils.Protect, then
            // Base64-encodes the result so the stored value is text. Binding it as a parameter
            // keeps it out of the SQL text.
            RunSql($"INSERT INTO Settings (key,value) VALUES ('certificateFingerprints', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = Convert.ToBase64String(DataProtectionUtils.Protect(Convert.FromBase64String(fingerprintsString))),
                });
            // Applies the same three steps to the signature literal and stores it under its own
            // key. Both rows are written in one transaction, so either both are added or neither
            // is.
            RunSql($"INSERT INTO Settings (key,value) VALUES ('certificateFingerprintsSignature', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = Convert.ToBase64String(DataProtectionUtils.Protect(Convert.FromBase64String(fingerprintsSignatureString))),
                });
            // DateTime.Now is the local time at the moment the migration runs, not a fixed value,
            // and it is bound as a parameter.
            RunSql($"INSERT INTO Settings (key,value) VALUES ('lastCertificateCheck', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = DateTime.Now
                });
        }

    }
}
