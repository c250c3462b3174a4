/*
 * Starts the Avalonia desktop app from the App class, with platform detection, the Inter font and
 * logging to trace output. It blocks in the event loop until the application shuts down.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace S302_CSHARP;

internal class Program
{
		// Initialization code. Don't use any Avalonia, third-party APIs or any
		// SynchronizationContext-reliant code before AppMain is called: things aren't initialized
		// yet and stuff might break.
	[STAThread]
	public static void Main(string[] args)
	{
		// Start Avalonia application
		BuildAvaloniaApp()
			.StartWithClassicDesktopLifetime(args);
	}

	// Avalonia configuration, don't remove; also used by visual designer.
	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
}
