/*
 * Checks how observers follow view controller changes. Through the services, changes in the
 * delegate's window become X-UIView-Changed track events once tracking has begun. The factory
 * picks an observer by controller type, and a window observer reports pushes only in the hierarchy
 * it currently shows. A false XIEnableUITracking key in Info.plist stops tracking. A delegate
 * without a window leaves no current observer.
 */
using System.Collections.Generic;
using System.Linq;
using Example;
using UIKit;
using Xamarin.InsightsCore;
using Xunit;

namespace Tests
{
	public class UITrackingTests
	{
		/// <summary>
		/// Builds a navigation controller titled with the given title, with a root whose title adds
		/// " root".
		/// </summary>
		private static UINavigationController Navigation(string title)
		{
			return new UINavigationController(new UIViewController {Title = title + " root"}) {Title = title};
		}

		/// <summary>
		/// Records titles in the order ViewControllerChanged reports them.
		/// </summary>
		private static List<string> Titles(IUIObserver observer)
		{
			var titles = new List<string>();
			observer.ViewControllerChanged += (sender, view) => titles.Add(view.Title);
			return titles;
		}

		[Fact]
		public void ViewChangesInTheDelegatesWindowAreTracked()
		{
			var window = new UIWindow {RootViewController = new UIViewController {Title = "Launch"}};
			var services = Host.Start(window);
			var tracks = Host.Collect<PortableTrackEventArgs>(out var onTrack);
			services.TrackEvent += onTrack;
			services.Ready();
			var observer = new UIObserver();
			// A UIObserver made before tracking has begun has no current view.
			Assert.Null(observer.CurrentView);
			// Changes made before this wait would not be tracked; the Launch root set earlier is
			// not reported.
			Host.WaitForUITracking(window);
			var home = Navigation("Home");
			var settings = Navigation("Settings");
			var tabs = new UITabBarController {Title = "Tabs", ViewControllers = new UIViewController[] {home, settings}};
			var details = new UIViewController {Title = "Details", NibName = "DetailsView"};

			// Each change runs on the main thread; selecting the tab reports the navigation
			// controller's title "Settings", not its root's.
			window.InvokeOnMainThread(() => window.RootViewController = tabs);
			window.InvokeOnMainThread(() => tabs.SelectedViewController = settings);
			window.InvokeOnMainThread(() => settings.PushViewController(details, true));

			var changes = tracks.Where(t => t.Id == "X-UIView-Changed").ToList();
			Assert.Equal(new[] {"Tabs", "Settings", "Details"}, changes.Select(t => t.Data["viewTitle"]));
			// The third change carries the controller's handle as text and its nib name.
			Assert.Equal(details.Handle.ToString(), changes[2].Data["viewHandle"]);
			Assert.Equal("DetailsView", changes[2].Data["nibName"]);
			Assert.Same(details, observer.CurrentView);
		}

		[Fact]
		public void TheFactoryPicksAnObserverPerControllerType()
		{
			Assert.IsType<TabBarControllerObserver>(UIObserverFactory.GetObserverForUIViewController(new UITabBarController()));
			// A navigation controller with a root gives an observer whose hasChildren is true.
			Assert.True(UIObserverFactory.GetObserverForUIViewController(Navigation("Home")) is UINavigationControllerObserver {hasChildren: true});
			Assert.IsType<UISplitViewControllerObserver>(UIObserverFactory.GetObserverForUIViewController(new UISplitViewController()));
			Assert.IsType<UIPageViewControllerObserver>(UIObserverFactory.GetObserverForUIViewController(new UIPageViewController()));
			// A null controller still gives an observer, one with no current view.
			Assert.Null(UIObserverFactory.GetObserverForUIViewController(null).CurrentView);
			Assert.IsType<UIViewControllerObserver>(UIObserverFactory.GetObserverForUIViewController(new UIViewController()));
		}

		[Fact]
		public void PushesInsideATabAndASplitViewAreReported()
		{
			var home = Navigation("Home");
			var window = new UIWindow {RootViewController = new UITabBarController {ViewControllers = new UIViewController[] {home}}};
			// The window is passed by reference.
			var titles = Titles(new UIWindowObserver(ref window));
			var detail = Navigation("Detail");

			home.PushViewController(new UIViewController {Title = "Pushed in tab"}, true);
			window.RootViewController = new UISplitViewController {Title = "Split", ViewControllers = new UIViewController[] {Navigation("Master"), detail}};
			detail.PushViewController(new UIViewController {Title = "Pushed in split"}, true);
			// After the root is replaced, pushes in the old tab are no longer reported.
			home.PushViewController(new UIViewController {Title = "Pushed in a tab no longer shown"}, true);

			Assert.Equal(new[] {"Pushed in tab", "Split", "Pushed in split"}, titles);
		}

		[Fact]
		public void NothingIsTrackedWhenInfoPlistTurnsUITrackingOff()
		{
			var window = new UIWindow();
			var services = Host.Start(window);
			// The plist is rewritten after start but before Ready, and tracking still stays off.
			Program.WriteInfoPlist("<key>XIEnableUITracking</key><false/>");
			var tracks = Host.Collect<PortableTrackEventArgs>(out var onTrack);
			services.TrackEvent += onTrack;
			services.Ready();
			Host.WaitForUITracking(window);

			window.InvokeOnMainThread(() => window.RootViewController = new UIViewController {Title = "Untracked"});

			Assert.DoesNotContain(tracks, t => t.Id == "X-UIView-Changed");
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ADelegateWithoutAWindowOnlyWarns(bool answersWindow)
		{
			var window = new UIWindow();
			Host.Start(window);
			// The delegate is either an AppDelegate or a plain UIApplicationDelegate; in both
			// cases no current observer is set.
			UIApplication.SharedApplication.Delegate = answersWindow ? new AppDelegate() : new UIApplicationDelegate();
			var observer = new UIObserver();
			Host.WaitForUITracking(window);

			Assert.Null(observer.CurrentUIObserver);
		}
	}
}
