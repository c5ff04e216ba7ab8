/*
 * Shows the player's friends with online markers, lets them invite the selected friend to the
 * current room or remove them, and adds friends by login with live suggestions while typing.
 * Friend lists and search results come from RoomsApi on thread-pool threads and are pushed back to
 * the UI thread with BeginInvoke, while add, invite and remove calls run directly in the click
 * handlers. Each list box is filled in the same order as a backing list, so a selected index picks
 * the matching FriendInfo. Typing restarts a debounce timer that leads to QuerySuggest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace ChaosArena {
/// <summary>Список друзей + онлайн, позвать в комнату, подбор по логину.</summary>
public class FriendsForm : Form {
    /// <summary>
    /// Room to invite into. An empty string means the form was opened outside a room, which
    /// disables inviting.
    /// </summary>
    private readonly string _roomId;
    private ListBox _list;
    private ListBox _suggest;
    private TextBox _input;
    private Label _status;
    private Button _inviteBtn;
    private readonly Timer _debounce;
    /// <summary>
    /// Backing lists for _list and _suggest. Item i of each box is built from element i here, so
    /// each list is replaced in the same step as its box contents.
    /// </summary>
    private List<RoomsApi.FriendInfo> _friends = new List<RoomsApi.FriendInfo>(),
                                      _sugg = new List<RoomsApi.FriendInfo>();
    /// <summary>
    /// Environment.TickCount of the last search sent, in milliseconds. It is used to drop searches
    /// that come less than 120 ms apart.
    /// </summary>
    private long _lastQueryAt;
    public FriendsForm(string roomId) {
        // A null room id is stored as empty, so later Length checks never see null.
        _roomId = roomId ?? "";
        ClientSize = new Size(560, 520);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent; Text = "Друзья";
        BackColor = Pal.Bg0; ForeColor = Pal.Text; Font = new Font("Segoe UI", 10f);

        var title = new Label { Text = "ДРУЗЬЯ", Font = new Font("Segoe UI", 18f, FontStyle.Bold), ForeColor = Pal.Accent };
        title.SetBounds(20, 14, 300, 34); Controls.Add(title);

        _list = new ListBox { BackColor = Color.FromArgb(12, 18, 28), ForeColor = Pal.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 10f) };
        _list.SetBounds(20, 56, 520, 170); Controls.Add(_list);

        // The button starts enabled only when a room id was given. InviteSelected still checks the
        // room id itself.
        _inviteBtn = new Button { Text = "ПОЗВАТЬ В КОМНАТУ", FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 32, 46), ForeColor = Pal.Text, Enabled = _roomId.Length > 0 };
        _inviteBtn.FlatAppearance.BorderColor = Pal.Accent;
        _inviteBtn.SetBounds(20, 234, 200, 32);
        _inviteBtn.Click += (s, e) => InviteSelected();
        Controls.Add(_inviteBtn);

        var del = new Button { Text = "УДАЛИТЬ", FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(28, 16, 22), ForeColor = Pal.Text };
        del.FlatAppearance.BorderColor = Color.FromArgb(90, 40, 50);
        del.SetBounds(232, 234, 150, 32);
        del.Click += (s, e) => RemoveSelected();
        Controls.Add(del);

        var close = new Button { Text = "ЗАКРЫТЬ", FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(18, 24, 34), ForeColor = Pal.Dim,
            DialogResult = DialogResult.Cancel };
        close.FlatAppearance.BorderColor = Color.FromArgb(60, 70, 86);
        close.SetBounds(394, 234, 146, 32);
        Controls.Add(close);

        var lbl2 = new Label { Text = "Добавить по логину (показываются похожие игроки):",
            ForeColor = Pal.Dim }; lbl2.SetBounds(20, 280, 520, 20); Controls.Add(lbl2);
        _input = new TextBox { BackColor = Pal.Panel, ForeColor = Pal.Text,
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 11f) };
        _input.SetBounds(20, 302, 340, 28);
        Controls.Add(_input);
        var add = new Button { Text = "ДОБАВИТЬ", FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(20, 32, 46), ForeColor = Pal.Text };
        add.FlatAppearance.BorderColor = Pal.Accent;
        add.SetBounds(370, 301, 170, 30);
        add.Click += (s, e) => AddTyped();
        Controls.Add(add);

        _suggest = new ListBox { BackColor = Color.FromArgb(10, 16, 24), ForeColor = Color.FromArgb(200, 220, 240),
            BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9.5f) };
        _suggest.SetBounds(20, 338, 520, 120);
        // Double-clicking a suggestion copies its login into the input box. That restarts the
        // debounce and runs a fresh search for the exact login.
        _suggest.DoubleClick += (s, e) => PickSuggestion();
        Controls.Add(_suggest);

        _status = new Label { ForeColor = Pal.Dim, Font = new Font("Segoe UI", 9f) };
        _status.SetBounds(20, 464, 520, 40); Controls.Add(_status);
        _status.Text = _roomId.Length > 0 ? ("Комната: " + _roomId)
            : "Приглашать можно из комнаты — открой этот список в лобби.";

        // лайв-подбор: срабатывает после короткой паузы во вводе
        _debounce = new Timer { Interval = 260 };
        // The timer acts as one-shot: it stops itself before querying, so one pause in typing
        // triggers one search.
        _debounce.Tick += (s, e) => { _debounce.Stop(); QuerySuggest(); };
        // Every keystroke restarts the 260 ms wait. Typing "ab" and then "abc" 100 ms later fires
        // a single search about 260 ms after the second key.
        _input.TextChanged += (s, e) => { _debounce.Stop(); _debounce.Start(); };

        // Loading on Load rather than in the constructor means the window handle exists before the
        // worker's BeginInvoke runs.
        Load += (s, e) => RefreshList(true);
        // Together with the Cancel DialogResult on the close button, this lets both a click and
        // Esc close the dialog.
        CancelButton = close;
    }

    private void RefreshList(bool force) {
        // The friend list is fetched off the UI thread. _list and _friends are then rebuilt
        // together, and the status line reports either the error or the friend count.
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            string err; var list = RoomsApi.Friends(out err);
            // BeginInvoke runs the update on the UI thread. The empty catch drops the update when
            // the form can no longer accept it, for example after it has been closed.
            try { this.BeginInvoke((Action)(() => {
                _friends = list; _list.BeginUpdate(); _list.Items.Clear();
                // A filled circle marks an online friend and a hollow one an offline friend. The
                // suggestion list uses the same markers.
                for (int i = 0; i < list.Count; i++) _list.Items.Add((list[i].Online ? "● " : "○ ") + list[i].Login);
                _list.EndUpdate();
                if (err.Length > 0) _status.Text = "Ошибка: " + err;
                else _status.Text = "Друзей: " + list.Count;
            })); } catch { }
        });
    }

    private void QuerySuggest() {
        string q = (_input.Text ?? "").Trim();
        // Input shorter than two characters after trimming clears both the visible and the backing
        // suggestions instead of searching.
        if (q.Length < 2) { _suggest.Items.Clear(); _sugg.Clear(); return; }
        long now = Environment.TickCount;
        // This throttle sits on top of the debounce. A call within 120 ms of the previous search
        // is skipped, and the current suggestions stay as they are.
        if (now - _lastQueryAt < 120) return;
        _lastQueryAt = now;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate {
            string err; var found = RoomsApi.Search(q, out err);
            try { this.BeginInvoke((Action)(() => {
                // _sugg is replaced in the same UI-thread step as the items, so the indexes used
                // by PickSuggestion and AddTyped stay aligned.
                _sugg = found; _suggest.BeginUpdate(); _suggest.Items.Clear();
                for (int i = 0; i < found.Count; i++) _suggest.Items.Add((found[i].Online ? "● " : "○ ") + found[i].Login);
                _suggest.EndUpdate();
            })); } catch { }
        });
    }

    private void PickSuggestion() {
        int i = _suggest.SelectedIndex;
        // No selection gives -1, and it is ignored along with any index past _sugg.
        if (i >= 0 && i < _sugg.Count) _input.Text = _sugg[i].Login;
    }

    /// <summary>
    /// Adds the typed login as a friend, calling RoomsApi.AddFriend synchronously on the UI thread.
    /// </summary>
    private void AddTyped() {
        string login = (_input.Text ?? "").Trim();
        if (login.Length < 2) { _status.Text = "Логин от 2 символов."; return; }
        // одна подсказка — берём её точный логин; иначе просто шлём то, что ввели
        if (_sugg.Count == 1) {
            // With exactly one suggestion, its exact login is what gets sent. Typing "ne" with the
            // only match "Neo" puts "Neo" in the box. Typing "neo" leaves the box unchanged but
            // still sends "Neo".
            if (!_sugg[0].Login.Equals(login, StringComparison.OrdinalIgnoreCase)) _input.Text = _sugg[0].Login;
            login = _sugg[0].Login;
        }
        string err;
        // On success the input and visible suggestions are cleared and the friend list is
        // reloaded. On failure the typed text stays for another try.
        if (RoomsApi.AddFriend(login, out err)) { _status.Text = "Добавлен: " + login; _input.Text = ""; _suggest.Items.Clear(); RefreshList(true); }
        else _status.Text = "Не вышло: " + err;
    }

    private void InviteSelected() {
        int i = _list.SelectedIndex;
        // A missing selection, or an index beyond _friends, stops here before _friends is indexed.
        if (i < 0 || i >= _friends.Count) { _status.Text = "Выбери друга в списке."; return; }
        if (_roomId.Length == 0) { _status.Text = "Комната не определена."; return; }
        string err;
        // Invites by login into _roomId. The outcome only changes the status line.
        if (RoomsApi.Invite(_roomId, _friends[i].Login, out err)) _status.Text = "Позвал: " + _friends[i].Login;
        else _status.Text = "Не вышло: " + err;
    }

    private void RemoveSelected() {
        int i = _list.SelectedIndex;
        if (i < 0 || i >= _friends.Count) { _status.Text = "Выбери друга в списке."; return; }
        string err;
        // Only a successful removal reloads the list. A failure leaves the entries as they were.
        if (RoomsApi.RemoveFriend(_friends[i].Login, out err)) { _status.Text = "Удалил: " + _friends[i].Login; RefreshList(true); }
        else _status.Text = "Не вышло: " + err;
    }
}
}
