using System.Text.Json;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

using Windows.ApplicationModel.DataTransfer;

namespace BelteZa;

/// <summary>
///   The control panel: sign in, see the bridge is running, pick a connection,
///   and leave. Everything is a person saying yes. The bridge decides nothing.
/// </summary>
public sealed partial class MainWindow : Window
{
	/// <summary>The databases this PC offers. Its own little editor, not the recipe screen.</summary>
	private async void EditDatabases()
	{
		DbSettings s = DbSettings.Load();
		ListView list = new ()
		{
			MinHeight = 120,
			MaxHeight = 240,
			SelectionMode = ListViewSelectionMode.Single,
		};
		void Refill()
		{
			list.Items.Clear();
			foreach (DbSource d in s.Sources)
				list.Items.Add(d.DisplayName());
		}
		TextBlock empty = new ()
		{
			Text = "No database yet. \"New SQLite database\" is the quickest: a file on "
					+ "this PC, nothing to install. If you run XAMPP, \"Add MySQL / MariaDB\" "
					+ "works with its defaults.",
			TextWrapping = TextWrapping.Wrap,
			Opacity = 0.7,
		};

		Button add = new () { Content = "New SQLite database" };
		Button addSqlite = new () { Content = "Use an SQLite file" };
		Button addMySql = new () { Content = "Add MySQL / MariaDB" };
		Button edit = new () { Content = "Edit" };
		Button remove = new () { Content = "Remove" };
		// The add buttons only record what to do and close this dialog, because WinUI shows one
		// ContentDialog at a time. The chosen step runs after ShowAsync returns, then the loop
		// reopens this editor.
		Func<Task>? action = null;
		ContentDialog? host = null;

		add.Click += (_, _) => { action = () => AddNewSqlite(s); host?.Hide(); };
		addSqlite.Click += (_, _) => { action = () => AddSqliteFile(s); host?.Hide(); };
		addMySql.Click += (_, _) => { action = () => AddMySql(s); host?.Hide(); };

		edit.Click += (_, _) =>
		{
			if (list.SelectedItem == null)
				return;
			// Refill adds names in the same order as s.Sources, so a list position is a position
			// in s.Sources. The editor is a dialog too, so it runs once this one has closed, like
			// the add steps, and the next round's Refill shows the change.
			DbSource d = s.Sources[list.Items.IndexOf(list.SelectedItem)];
			action = () => EditDatabase(d, s, false);
			host?.Hide();
		};
		remove.Click += (_, _) =>
		{
			if (list.SelectedItem == null)
				return;
			s.Sources.RemoveAt(list.Items.IndexOf(list.SelectedItem));
			Refill();
		};

		const string info = "Your website can only ask the named questions you offer: the "
				+ "built-in ones (version, tables, columns, first rows) and your own under "
				+ "My queries. It never sends SQL. Removing a database here only stops "
				+ "offering it: its file or server is not touched. How the website reaches "
				+ "this PC is chosen under Connection.";

		while (true)
		{
			StackPanel row = new () { Orientation = Orientation.Horizontal, Spacing = 8 };
			row.Children.Add(add);
			row.Children.Add(addSqlite);
			row.Children.Add(addMySql);
			StackPanel row2 = new () { Orientation = Orientation.Horizontal, Spacing = 8 };
			row2.Children.Add(edit);
			row2.Children.Add(remove);
			StackPanel panel = new () { Spacing = 10, MinWidth = 520 };
			panel.Children.Add(empty);
			panel.Children.Add(list);
			panel.Children.Add(row);
			panel.Children.Add(row2);

			host = new ContentDialog
			{
				XamlRoot = Content.XamlRoot,
				Title = TitleWithInfo("Databases", info),
				PrimaryButtonText = "Save",
				CloseButtonText = "Cancel",
				DefaultButton = ContentDialogButton.Primary,
				Content = panel,
			};
			Refill();

			ContentDialogResult r = await host.ShowAsync();
			// The buttons, list and hint are reused in the next round's new panels. A XAML element
			// can have only one parent, so they are detached here first.
			panel.Children.Clear();
			row.Children.Clear();
			row2.Children.Clear();
			// After an add step, the dialog's own result is ignored and the editor opens again.
			// Additions stay in memory until Save. A file made by "New SQLite database" stays on
			// disk even if the user then cancels.
			if (action != null)
			{
				Func<Task> a = action;
				action = null;
				await a();
				continue;
			}
			if (r != ContentDialogResult.Primary)
				return;
			// Settings are read fresh and only Sources is replaced, so other settings keep their
			// stored values.
			DbSettings now = DbSettings.Load();
			now.Sources = s.Sources;
			now.Save();
			BridgeHost.DbChanged = true;
			RebuildDatabaseCards();
			// For example, three sources with two enabled give "2 databases appear".
			int live = s.Sources.Count(d => d.Enabled);
			Say(live == 0
					? "Saved. No database is offered to the website."
					: "Saved. " + (live == 1 ? "The database appears" : $"{live} databases appear")
							+ " in the control panel under Databases in a few seconds.");
			return;
		}
	}

	/// <summary>
	///   The quickest database: a file on this PC, made with its own empty tables, so
	///   a new user can sign in and run SQL with no installing and no server. Only the
	///   file's name is typed.
	/// </summary>
	private async Task AddNewSqlite(DbSettings s)
	{
		TextBox name = new ()
		{
			Header = "Name (it is in the address: .../data/NAME/...)",
			Text = UniqueName(s, "mydata"),
			MaxLength = 39,
		};
		TextBlock where = new ()
		{
			Text = "",
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12,
			Opacity = 0.7,
		};
		TextBlock status = new () { Text = "", TextWrapping = TextWrapping.Wrap };
		void ShowPath()
		{
			// If the path cannot be built, the hint is blanked so typing in the name box keeps
			// working.
			try
			{
				where.Text = $"The file: {LocalDb.Folder}\\{name.Text.Trim()}.sqlite"
						+ "  (the same place your own account's files go, in its own folder,"
						+ " not shared with other users)";
			}
			catch (Exception)
			{
				where.Text = "";
			}
		}
		name.TextChanged += (_, _) => ShowPath();
		ShowPath();

		ContentDialog dialog = new ()
		{
			XamlRoot = Content.XamlRoot,
			Title = TitleWithInfo(
					"New SQLite database",
					"An empty database in one file on this PC. Nothing to install, nothing to "
							+ "update. Make its tables with Run SQL, then offer questions under "
							+ "My queries. Back it up like any file (while the program is closed)."),
			PrimaryButtonText = "Make it",
			CloseButtonText = "Cancel",
			DefaultButton = ContentDialogButton.Primary,
			Content = new StackPanel { Spacing = 8, MinWidth = 460, Children = { name, where, status } },
		};
		dialog.PrimaryButtonClick += (_, a) =>
		{
			// A name with a problem, or one another source already has, keeps the dialog open with
			// the reason, so no file is made under it.
			status.Text = LocalDb.NameProblem(name.Text.Trim())
					?? NameProblem(s, DbSource.CleanName(name.Text), new DbSource()) ?? "";
			a.Cancel = status.Text.Length > 0;
		};
		if (await dialog.ShowAsync() != ContentDialogResult.Primary)
			return;

		string file = LocalDb.PathForName(name.Text.Trim());
		// An existing file of that name is offered as it is, never made again or emptied.
		if (!File.Exists(file))
		{
			string? bad = LocalDb.CreateSqlite(file);
			if (bad != null)
			{
				Say(bad, true);
				return;
			}
		}
		s.Sources.Add(new DbSource
		{
			Name = DbSource.CleanName(name.Text),
			Kind = "sqlite",
			File = file,
		});
		Say("Made. Next: make its tables with Run SQL on its card.");
	}

	/// <summary>
	///   Sign in with Google, using the auth service's own Google client.
	/// </summary>
	private async void Google_Click(object sender, RoutedEventArgs e)
	{
		LoginError.IsOpen = false;
		// Both sign-in buttons stay off while this runs, so a second sign-in cannot start. The
		// finally block turns them back on for every return and every exception.
		GoogleButton.IsEnabled = false;
		SignIn.IsEnabled = false;
		try
		{
			BridgeApi api = new ();
			(bool configured, string clientId) = await api.GoogleOptions();
			// An empty client id is treated the same as Google not being configured.
			if (!configured || clientId == "")
			{
				LoginSay("Sign in with Google is not available right now. Use your email and password.",
						InfoBarSeverity.Warning);
				return;
			}
			LoginSay("Finish signing in with Google in your browser.", InfoBarSeverity.Informational);
			GoogleSignIn.Result result;
			try
			{
				result = await GoogleSignIn.RunAsync(clientId, CancellationToken.None);
			}
			catch (GoogleSignIn.GoogleSignInException ex)
			{
				LoginSay(ex.Message, InfoBarSeverity.Warning);
				return;
			}

			(ApiResult r, BridgeState? state) = await api.GoogleLogin(
					result.Code, result.RedirectUri, result.Verifier);
			string? idToken = null;
			if (r.Status == 409 && (string)r.Data["code"] == "link_required")
			{
				// The email already has an account. Connect the Google account to
				// it by entering its password once.
				idToken = (string?)r.Data["id_token"];
				// Without an id token there is nothing to link. The 409 result then falls through
				// and its error is shown below.
				if (idToken != null && idToken.Length > 0)
				{
					PasswordBox password = new () { Header = "Password" };
					ContentDialog dialog = new ()
					{
						XamlRoot = Content.XamlRoot,
						Title = "Connect Google to your account",
						Content = new StackPanel
						{
							Spacing = 8,
							Children =
							{
								new TextBlock
								{
									Text = (string)r.Data["email"]
											+ " already has a WELVALIO-FileSync account. Enter its password once to"
											+ " connect Google to it.",
									TextWrapping = TextWrapping.Wrap,
								},
								password,
							},
						},
						PrimaryButtonText = "Connect",
						CloseButtonText = "Cancel",
						DefaultButton = ContentDialogButton.Primary,
					};
					if (await dialog.ShowAsync() != ContentDialogResult.Primary)
					{
						// Cancelling also hides the "finish in your browser" note.
						LoginError.IsOpen = false;
						return;
					}
					(r, state) = await api.GoogleLogin(null, null, null, idToken, password.Password);
				}
			}
			if (!r.Ok || state == null)
			{
				LoginSay(r.Error, InfoBarSeverity.Warning);
				return;
			}
			// The api is kept only once a sign-in succeeds.
			_api = api;
			LoginError.IsOpen = false;
			ShowMain(state);
		}
		finally
		{
			GoogleButton.IsEnabled = true;
			SignIn.IsEnabled = true;
		}
	}
}
