// Stand-in for Outlook's add-in runtime (not the product's code): the members that an add-in's
// designer file calls, and OutlookHost, which runs an add-in's lifecycle as Outlook does.
using System;
using Microsoft.Office.Tools;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace Microsoft.VisualStudio.Tools.Applications.Runtime
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class StartupObjectAttribute : Attribute
	{
		public StartupObjectAttribute(int index)
		{
		}
	}
}

namespace Microsoft.Office.Core
{
	public enum MsoTriState
	{
		msoFalse = 0,
		msoTrue = -1,
	}
}

namespace Microsoft.Office.Tools
{
	/// <summary>The document-level data cache; an add-in has none, so DataHost is null.</summary>
	public interface ICachedDataHost
	{
		bool IsCacheInitialized { get; }
		void FillCachedData(object hostItem);
		void StartCaching(object hostItem, string memberName);
		void StopCaching(object hostItem, string memberName);
		bool IsCached(object hostItem, string memberName);
		bool NeedsFill(object hostItem, string memberName);
	}

	public class CustomTaskPaneCollection : IDisposable
	{
		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		public void Dispose()
		{
		}
	}
}

namespace Microsoft.Office.Tools.Outlook
{
	public class Factory
	{
		internal Factory(Application application) => Application = application;

		internal Application Application { get; }

		public CustomTaskPaneCollection CreateCustomTaskPaneCollection(object host, object container, string primaryCookie,
			string identifier, object containerComponent) => new CustomTaskPaneCollection();
	}

	public abstract class OutlookAddInBase
	{
		private readonly Factory _factory;

		protected OutlookAddInBase(Factory factory, IServiceProvider serviceProvider, string primaryCookie, string identifier)
		{
			_factory = factory;
		}

		public event EventHandler Startup;
		public event EventHandler Shutdown;

		protected ICachedDataHost DataHost => null;

		protected virtual void Initialize()
		{
		}

		protected virtual void InitializeDataBindings()
		{
		}

		protected virtual void FinishInitialization()
		{
		}

		protected virtual void OnStartup() => Startup?.Invoke(this, EventArgs.Empty);

		protected virtual void OnShutdown() => Shutdown?.Invoke(this, EventArgs.Empty);

		/// <summary>The host's objects by cookie; Outlook offers its Application.</summary>
		protected T GetHostItem<T>(Type type, string cookie) =>
			cookie == "Application" ? (T)(object)_factory.Application : throw new ArgumentException("Unknown host item " + cookie);

		public void BeginInit()
		{
		}

		public void EndInit()
		{
		}

		internal void Load()
		{
			Initialize();
			InitializeDataBindings();
			FinishInitialization();
		}

		internal void Unload() => OnShutdown();
	}

	/// <summary>Loads and unloads an add-in as Outlook does; call both on the UI thread.</summary>
	public static class OutlookHost
	{
		public static T Load<T>(Application application, Func<Factory, IServiceProvider, T> create) where T : OutlookAddInBase
		{
			T addIn = create(new Factory(application), null);
			addIn.Load();
			return addIn;
		}

		public static void Unload(OutlookAddInBase addIn) => addIn.Unload();
	}
}
