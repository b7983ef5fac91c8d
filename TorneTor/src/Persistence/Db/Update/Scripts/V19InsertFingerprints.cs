/*
 * Writes the same three Settings keys as V17 with new embedded Base64 literals, using INSERT OR
 * REPLACE so rows left by V17 can be overwritten. Each value is decoded, protected and re-encoded
 * as in V17.
 */
using TorneTor.Utils;
using System;

namespace TorneTor.Persistence.Db.Update.Scripts
{
    [DbUpdateVersion(19)]
    public class V19InsertFingerprints : DbUpdate
    {
        /// <summary>
        /// Runs three statements in order on Connection; any failure reaches the factory, which
        /// rolls back all three.
        /// </summary>
        public override void Run()
        {
            // fingerprints
            string fingerprintsString = "ewogICAgImZpbmdlcnByaW50cyI6IFsKICAgICAgICAiMGIgYmIgMWMgMjMgYmMgZTggNzcgYzAgMmQgN2UgMmIgY2YgYzcgODcgODcgOWIgNTEgNGYgNTcgOTUiLAogICAgICAgICIxOCBjNiBkMSA3MCAyYyAyYyA5MSA5NyA3NSA3MCBjYiBkYyAxZCA2YiAxMSA1NSBiMCA1MiBiYyA3ZCIsCiAgICAgICAgIjJlIDZjIGE2IGM1IDdkIGEzIDBlIGE0IDAzIDZjIGI4IDIxIDU0IDk5IDM0IDg0IGQ3IDY0IGY5IDI5IiwKICAgICAgICAiMzEgNDIgMjkgNWEgMDkgNmIgN2MgOTggOTIgMzYgZWEgNDEgMDUgMGMgZjEgYTUgMTAgNDcgODEgZDkiLAogICAgICAgICI0NiA3NiBhMyBkNCA2MCBiOSBlMiA3MyBiMiA3MSA5ZCBhMiAwMCA4OSBlNiBiYyAzNCA4OSA3NSA2ZiIsCiAgICAgICAgIjU4IGMxIGJhIDdiIDJlIDY1IDhlIDYyIGE5IGE1IDk4IDNjIGEyIDUzIDNjIDI4IDkwIDA0IDU0IDJhIiwKICAgICAgICAiNzQgMDcgOTQgOGYgODAgYzUgYzcgY2IgNGEgZmMgYjIgMWYgMDYgMmEgYWIgYTUgMjIgMGQgYWQgNzEiLAogICAgICAgICI4NSA5NiA4OCA3NSAwZCA2YiBmYSBmNiAxMiBmYiAwYSBiMSAxYiA0YiA0NyBlMyBjZiAwNCBkNiAyYyIsCiAgICAgICAgIjg5IDJmIDg5IDM3IDZjIDEwIDQyIDkwIGE3IDk4IDA1IDkzIGI0IDE2IGI0IDRhIDFiIDBiIDcxIGVmIiwKICAgICAgICAiOGUgNTUgOWYgZTQgNTMgNjIgMDUgZTkgNjEgODUgMzcgNGMgOTMgNTkgNzkgYWIgODcgODggYjggMWUiLAogICAgICAgICI5NCA4NyAzMyAzOSBlNSBjNiA3NyA4ZiAwMCAzMyAwYSBkYiBjMSBjYiBhNSBiZSAwYyAzZSA3YyBhNiIsCiAgICAgICAgImExIGYyIDcxIDBlIGYzIDg0IDNiIGI5IDNlIDBjIDBkIGJiIDUzIGRmIDQwIDMwIDU5IGU0IGE3IGJkIiwKICAgICAgICAiYWUgM2MgMDkgN2EgMDYgODkgYzEgODMgMWIgMzMgMzcgZDAgOWQgOTAgZjAgYjIgNmQgMjIgYWMgNDkiLAogICAgICAgICJhZiAzZCBkZiBiNSA4NyBhYiA0YyBiZSA0ZSBjZiA1NSA5ZSA1MyAwZiAxMSBkZCBmNiA1NCBlMSBjNyIsCiAgICAgICAgImNlIDI0IDU0IDQ2IGIzIDQwIGY2IDBiIDhhIDk3IDNmIDM0IGVkIDdhIGRmIGM0IDAzIDA5IDBhIGFlIiwKICAgICAgICAiZGIgNDQgNjcgOWUgYzkgNGEgMzEgNWYgZGEgODggOWEgZmMgYmQgM2YgYTQgYjkgM2EgYWMgZjkgZDkiLAogICAgICAgICJlMCA0OCBiYSA1MyAxNyA2YyA2YyAzZSBlNCAxYSA5OSA0OSA3MSAwOCBlZiBkMCBlYSBjMyA5MyA3ZSIsCiAgICAgICAgImU3IGYxIDY5IGU3IDg2IGY3IDMyIGQwIGVjIGJiIDAxIGVlIDlmIGJkIDBiIGY5IDY4IDMxIDBkIDhmIiwKICAgICAgICAiZTkgNTcgZGYgNDggNWQgMWEgMTYgNzggNjggNWUgZGUgZmIgYzggNmEgMmYgNmMgYTEgOGQgYjUgODEiLAogICAgICAgICJlZiA3OCAwMyBmYyA1ZSAxYiA3MCBmNiA4YyA0ZSBlYSAzYiAxYiBhMCBlZiBiNiA1NyBiYSBmYSA1MSIsCiAgICAgICAgImYwIGNjIDMxIDAzIDI0IGE3IDQzIDc4IDRjIDljIGNjIDIyIDhiIDFjIGQ5IDJjIDk5IDFjIDNmIDQ4IiwKICAgICAgICAiZmEgZWMgMWQgYWIgOGUgOGYgZWMgNzEgZTggOTUgYzAgNDMgZTggYjEgMzggNjYgNzAgODkgNjcgZWMiCiAgICBdLAogICAgInRpbWVzdGFtcCI6ICIyMDI0LTAxLTIzVDEyOjAwOjM5LjAwMCIKfQ==";
            // Invalid Base64 in either literal makes Convert.FromBase64String throw
            // FormatException. That rolls back this update and leaves user_version at 18.
            string fingerprintsSignatureString = "o3dzJqOWIly/b7H6If6oUhe6wPsrpg/fa68lOA1EJEcf+lLcwi2bpNnw4+mcbsb4fAOKU9Pa3N0upnQRt/jGrWyTLujQS9uQFVGt7y5eIuYgDKbPCzcilacaqeYApmCjktKzasAiDOqPl9EFT/xHbp2G4jCv3uWZBBCg9IwCNyZul41feY+KyVvjAa71PBmUcaGGTTOHh7+dEIGtM+TCdChElEBAgTknz8ZZfDacrhJhAzR+Fiibsq6ppO21dL1aE8GyoJ7zXNexapG+vL2Q9D/fNnynQRftXE+onWU3AioQsnmOVt+pOB5cdUCxNG/DAzBvsW6y32QCaNrCujE92Q==";

            // OR REPLACE acts only when a uniqueness rule conflicts. If key is unique, the V17 row
            // is deleted and this one inserted; with no such rule, a second
            // certificateFingerprints row is added.
            RunSql($"INSERT OR REPLACE INTO Settings (key,value) VALUES ('certificateFingerprints', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = Convert.ToBase64String(DataProtectionUtils.Protect(Convert.FromBase64String(fingerprintsString))),
                });
            // The signature is stored after the list in the same transaction, so both keys change
            // together or not at all.
            RunSql($"INSERT OR REPLACE INTO Settings (key,value) VALUES ('certificateFingerprintsSignature', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = Convert.ToBase64String(DataProtectionUtils.Protect(Convert.FromBase64String(fingerprintsSignatureString))),
                });
            // lastCertificateCheck is reset to DateTime.Now, the local clock time when this update
            // runs, bound as a parameter rather than written into the SQL.
            RunSql($"INSERT OR REPLACE INTO Settings (key,value) VALUES ('lastCertificateCheck', @Value);",
                new System.Collections.Generic.Dictionary<string, object>()
                {
                    ["@Value"] = DateTime.Now
                });
        }

    }
}
