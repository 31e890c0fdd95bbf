/*
 * Fills the local player's lobby-bar item popup from a list of headers, each holding its items and
 * the ID of its active item. Show finds the bar, adds one tab per header and draws the chosen
 * header. After that, tab and card presses drive ShowHeader, OnItemPressed and DrawItems. All of
 * these use the bar that Show stored, so Show has to run first.
 */
using CellMenu;
using UnityEngine;
using Il2Cpp = Il2CppSystem.Collections.Generic;

namespace Skins.UI.Menu;

public class SelectionPopupHeader
{
    public string HeaderText { get; }
    public string IsActiveText { get; set; } = "";
    public string SetActiveConfirmText { get; set; } = "";
    /// <summary>
    /// DrawItems gives IsActiveText to the item whose ID equals this value.
    /// </summary>
    public string ActiveItemID { get; set; } = "";
    public List<SelectionPopupItem> Items { get; } = new();

    public SelectionPopupHeader(string headerText) => HeaderText = headerText;

    public void AddItem(SelectionPopupItem item) => Items.Add(item);
}

/// <summary>
/// Shows its headers as the tabs of the game's item popup on the local player's lobby bar. A click
/// selects an item and shows it in the info box; a second click on it makes it active.
/// </summary>
public class SelectionPopupMenu
{
    private readonly List<SelectionPopupHeader> _headers = new();
    private readonly List<CM_LobbyScrollItem> _cards = new();
    private CM_PlayerLobbyBar? _lobbyBar;
    private int _headerIndex;
    private SelectionPopupItem? _selected;

    public void AddHeader(SelectionPopupHeader header) => _headers.Add(header);

    public void Show(int headerIndex)
    {
        var page = CM_PageLoadout.Current;
        // Only the first bar whose player is local is used. If the page is null, or no bar
        // matches, the method stops here with a warning.
        _lobbyBar = page?.m_playerLobbyBars.FirstOrDefault(bar => bar != null && bar.m_player != null && bar.m_player.IsLocal);
        if (_lobbyBar == null || _headers.Count == 0)
        {
            Logger.Warn("[SelectionPopupMenu] No local lobby bar or no headers to show.");
            return;
        }

        if (page!.m_popupAlign != null && _lobbyBar.m_popupHolder != null)
            _lobbyBar.m_popupHolder.position = page.m_popupAlign.position;

        var window = _lobbyBar.m_popupScrollWindow;
        // Old tabs are cleared first, so calling Show again does not add the headers twice. Each
        // tab's key is its index, and ShowHeader uses the value it receives as an index into
        // _headers.
        window.ResetHeaders();
        for (var i = 0; i < _headers.Count; i++)
            window.AddHeader(_headers[i].HeaderText, i, ShowHeader);

        // headerIndex must lie within _headers, because DrawItems indexes the list with it
        // unchecked.
        ShowHeader(headerIndex);
        _lobbyBar.ShowPopup();
    }

    private void ShowHeader(int headerIndex)
    {
        _headerIndex = headerIndex;
        // Switching tabs drops the selection, so the first press on a card in the new tab only
        // selects that card.
        _selected = null;
        _lobbyBar!.m_popupScrollWindow.SelectHeader(headerIndex);
        DrawItems();
    }

    /// <summary>
    /// Builds one card per item of the current header, in order, with its status line.
    /// </summary>
    private void DrawItems()
    {
        var header = _headers[_headerIndex];
        // Cards are rebuilt on every redraw, and _cards keeps the current ones so the next redraw
        // can destroy them.
        foreach (var card in _cards)
            UnityEngine.Object.Destroy(card.gameObject);
        _cards.Clear();

        var content = new Il2Cpp.List<iScrollWindowContent>();
        foreach (var item in header.Items)
        {
            var card = UnityEngine.Object.Instantiate(_lobbyBar!.m_clothesCardPrefab);
            card.SetupFromLobby(_lobbyBar.m_popupItemHolder, _lobbyBar);

            // The active item always shows IsActiveText, even when it is also the selected one. A
            // selected item that is not active shows SetActiveConfirmText, and every other item
            // gets no status line.
            var status = item.ID == header.ActiveItemID ? header.IsActiveText
                : item == _selected ? header.SetActiveConfirmText : "";
            card.m_nameText.SetText(item.DisplayName);
            card.m_subTitleText.SetText(item.UpperText);
            card.m_descText.SetText(status.Length > 0 ? $"{item.SubtitleText}\n{status}" : item.SubtitleText);
            card.m_icon.sprite = item.SpriteSmall;
            card.IsSelected = item == _selected;
            // Each card calls back with its own item and ignores the int it is passed.
            card.OnBtnPressCallback = _ => OnItemPressed(item);

            content.Add(card);
            _cards.Add(card);
        }
        _lobbyBar!.m_popupScrollWindow.SetContentItems(content, 5f);
    }

    private void OnItemPressed(SelectionPopupItem item)
    {
        // A second press on the selected item makes it active. _selected stays set afterwards, so
        // each further press activates it again.
        if (_selected != item)
        {
            _selected = item;
            _lobbyBar!.m_popupScrollWindow.InfoBox?.SetInfoBox(item.DisplayName, item.UpperText, item.SubtitleText, item.SpriteLarge);
        }
        else
        {
            _headers[_headerIndex].ActiveItemID = item.ID;
            item.setActiveAction?.Invoke(item);
        }
        DrawItems();
    }
}
