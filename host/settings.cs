// Writes the settings that the site reads from the registry (Mono keeps them in /etc/mono/registry),
// every path, port and address on this machine. Run by host/start.sh with csharp; ROOT is the checkout.
using Microsoft.Win32;
string root = System.Environment.GetEnvironmentVariable("ROOT");
RegistryKey velveTra = Registry.LocalMachine.CreateSubKey("SOFTWARE").CreateSubKey("VelveTra");
velveTra.SetValue("facebookToken", "local-facebook-token");
RegistryKey master = velveTra.CreateSubKey("Master");
master.SetValue("masterDir", root + "/host/master");
master.SetValue("masterResourceDir", root + "/host/run/resources");
master.SetValue("adminUser", "service-admin");
master.SetValue("adminPassword", "service-password");
master.SetValue("adNetDomain", "127.0.0.1:8080");
// The private half of the key pair whose public half rsaEncrypt and the clients hold.
master.SetValue("rsaPrivateKey", "<RSAKeyValue><Modulus>4qbb7KQdL2/p6fOKMJVy4z+p/+yAtf+5lDuAdKqfe8VrxKH/IVqhhAVNenFzhD/SEup4t/MLLgVjZx8aJ4JLJwn2FIaJjYkleewPrZVFCvUehlBi4AonorqI0zZ6O6q3PuFDigrNSUycBO+AMsbpxRSFRX6Wzoe5hvFgsX1clMU=</Modulus><Exponent>AQAB</Exponent><P>9sZAnQCSSzCiG6Ukwc5WfEq0GAKRwU9ZGaTMc1eFr6CJ55wWbmAzKXgDP184bHRTVIPnp1lduwAI+xg0XJL3LQ==</P><Q>6yAGDDxUswLmU8ocynUpOFDvH7CxKSP0vb/Ts9CME3Jw7Nbmi8Gs78CohhPvUHLPQ5WNvMZ1tzRpPsyyps0S+Q==</Q><DP>cySP83HX0NORYBrPKsrPGdF1dJqGTc9rQIbfipX037yle/cdlES4uomv4jrYxeoFE7M0PKZ7EIz0o8xoaiV8xQ==</DP><DQ>zbs3j306n2fqIWa3ym65oo0urovseBL+EwnGM5BHAL0iEhn3oFHW//GTg73tqHbM5FX3rzX3ylYRwOFbcJgAAQ==</DQ><InverseQ>HeQe2ZcbF6iQJrfsvB4u8ZZy9qfn0wJhQVoEc8YO1fyYeeTerzulDA4UnModCKJGWSssqg1QvmceoESXhlf+Mg==</InverseQ><D>sYdq+bcuWQq62JH26skUnSUvvhL8WhH8xTu6CSfgFa10FSeiU/jOTD9vCXo1th/bJw/bEJJhbmGwE4TMEqg+vdLcVi6BrG1mxvUMHrMLL4yPONwMKfE8acUkhI36mHIlO1wiOmwVJyimJ6AFaWEk4Sq9s9oW2eJoQ+rYHqdgBSE=</D></RSAKeyValue>");
RegistryKey postgres = velveTra.CreateSubKey("Postgres");
postgres.SetValue("password", System.Environment.GetEnvironmentVariable("PG_PASSWORD"));
postgres.SetValue("port", 5432);
RegistryKey emails = velveTra.CreateSubKey("Emails");
emails.SetValue("ignoreEmailVerification", 0);
emails.SetValue("notificationEmail", "notify@quadelin.example");
emails.SetValue("fromEmail", "accounts@quadelin.example");
emails.SetValue("password", "");
emails.SetValue("customMailServer", 1);
emails.SetValue("smtpClientHost", "127.0.0.1");
// Mono's SmtpClient refuses default credentials; the mail sink takes any and asks for none.
emails.SetValue("customCredential", 1);
emails.SetValue("customCredentialUser", "mail-user");
emails.SetValue("customCredentialPassword", "mail-password");
RegistryKey pritaRio = velveTra.CreateSubKey("PritaRio");
pritaRio.SetValue("adminUser", "pay-admin");
pritaRio.SetValue("adminPassword", "pay-password");
velveTra.Flush();
