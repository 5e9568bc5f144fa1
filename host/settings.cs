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
