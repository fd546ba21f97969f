// Einstiegspunkt: Codepage 850 (Ausgabe von netsh, siehe Disruptions) anmelden, dann StressProgram ausführen.
System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
return await StressProgram.MainAsync(args);
