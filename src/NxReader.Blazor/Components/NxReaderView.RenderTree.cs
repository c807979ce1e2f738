/*
 * Builds the whole reader screen by hand on a RenderTreeBuilder: a stage with chapter-transition,
 * loading and error overlays around the iframe that shows the book, a header or nav-bar action
 * set, a bookmark button, a scrubber shown as an overlay or pinned in the bottom bar, a status
 * bar, a navigation notice, a toast and a right-side drawer. Every branch reads component state
 * such as _isLoading, _contentHidden, _showScrubber, _pinScrubber, ActivePanel and _styleSettings.
 * User input goes back through EventCallback.Factory to handler methods on this component, so each
 * handled event re-renders the component. One header-actions fragment is either placed inline or
 * handed out through NavBarActionsContent, depending on UseNavBarSlots.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NxReader.Blazor.Services;
using NxReader.Core.Models;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled in by dependency injection before the first render; the default! initializer only
    /// satisfies nullable analysis until then.
    /// </summary>
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public bool BookMode { get; set; } = true;
    [Parameter] public EventCallback<bool> BookModeChanged { get; set; }
    /// <summary>
    /// Receives an ancestor's CascadingValue only when that value is named "HasNavBar". With no
    /// such ancestor it stays false.
    /// </summary>
    [CascadingParameter(Name = "HasNavBar")] public bool HasNavBarHeader { get; set; }

    /// <summary>
    /// Attribute name stamped onto every element this method opens. Static markup strings below
    /// carry the same attribute inline, because AddMarkupContent cannot add attributes to the nodes
    /// it parses. Scoped stylesheet selectors that key on this attribute only match elements that
    /// carry it, so any new element needs it too.
    /// </summary>
    private const string CssScope = "b-1iirp229kv";

    /// <summary>
    /// Builds the frames in document order. Each call site uses its own fixed sequence literal, and
    /// Blazor's diff matches frames between renders by these numbers. New calls need new literals,
    /// and existing numbers should not be renumbered from computed values. Inside loops, every
    /// iteration reuses the same literals, so the diff pairs repeated rows by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Root page element; it is closed only at the very end, so the header, bars, notice, toast
        // and drawer are all its children, as is the stage.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", ReaderPageCssClass);
        builder.AddAttribute(2, "style", GetReaderPageStyle());
        builder.AddAttribute(3, CssScope);

        builder.OpenElement(4, "div");
        // In vertical scroll mode the stage gets the --v-scroll modifier. Otherwise an empty
        // string is appended, which leaves a harmless trailing space in the class list.
        builder.AddAttribute(5, "class", "reader-stage " + (IsVerticalScrollMode ? "reader-stage--v-scroll" : ""));
        builder.AddAttribute(6, CssScope);
        // The transition overlay exists only while _transitionDir is non-null. Its text becomes
        // the suffix of chapter-transition--, and the --out modifier is added while
        // _transitionFading is true, so the overlay can fade out before _transitionDir is cleared
        // and the element drops out of the tree.
        if (_transitionDir != null)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "chapter-transition chapter-transition--" + _transitionDir + " " + (_transitionFading ? "chapter-transition--out" : ""));
            builder.AddAttribute(9, CssScope);
            builder.AddMarkupContent(10, "<div class=\"reader-book-anim\" aria-hidden=\"true\" b-1iirp229kv><div class=\"reader-book-anim-page\" b-1iirp229kv></div>\n                    <div class=\"reader-book-anim-page\" b-1iirp229kv></div>\n                    <div class=\"reader-book-anim-page\" b-1iirp229kv></div></div>");
            builder.CloseElement();
        }
        // The spinner covers two states. While loading it is the plain loading view. When content
        // is only hidden (for example _contentHidden true and _isLoading false) it gets the
        // --overlay modifier, so it can sit over the already rendered frame instead of replacing
        // the page.
        if (_isLoading || _contentHidden)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "reader-loading " + (_contentHidden && !_isLoading ? "reader-loading--overlay" : ""));
            builder.AddAttribute(13, CssScope);
            builder.AddMarkupContent(14, "<div class=\"reader-book-anim\" aria-hidden=\"true\" b-1iirp229kv><div class=\"reader-book-anim-page\" b-1iirp229kv></div>\n                    <div class=\"reader-book-anim-page\" b-1iirp229kv></div>\n                    <div class=\"reader-book-anim-page\" b-1iirp229kv></div></div>\n                ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "reader-loading-text");
            builder.AddAttribute(17, CssScope);
            builder.AddContent(18, L("Reader.Loading"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // An error-style block appears only while still loading, and only when the status text is
        // not one of the preparation messages IsLoadingPreparationStatus recognises. This keeps
        // routine progress text from showing with the danger icon. The toast further down uses the
        // same text without the loading condition, so during a failed load both can show.
        if (!string.IsNullOrWhiteSpace(StatusMessage) && _isLoading && !IsLoadingPreparationStatus())
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "reader-loading");
            builder.AddAttribute(21, CssScope);
            builder.AddMarkupContent(22, "<i class=\"fa-solid fa-circle-exclamation\" style=\"font-size: var(--sx-font-size-2xl, 2rem); color: var(--sx-danger-9, #dc2626);\" b-1iirp229kv></i>\n                ");
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "reader-loading-text");
            builder.AddAttribute(25, CssScope);
            builder.AddContent(26, StatusMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The iframe is added on every render, whatever the loading state, so the element with
        // _frameId stays in the DOM. It is hidden with opacity and pointer-events instead of being
        // removed, because taking an iframe out of the document discards the page loaded inside
        // it.
        builder.OpenElement(27, "iframe");
        builder.AddAttribute(28, "id", _frameId);
        builder.AddAttribute(29, "class", "reader-frame");
        builder.AddAttribute(30, "style", _isLoading || _contentHidden ? "opacity:0;pointer-events:none;" : "");
        builder.AddAttribute(31, CssScope);
        builder.CloseElement();
        builder.CloseElement();

        // The fragment is a closure that runs when it is rendered, not when it is created. When
        // handed to the nav bar it therefore reads this component's state at the moment the host
        // renders it. Both placements below use this one definition, so a change here affects
        // both.
        RenderFragment headerActions = actions =>
        {
            // The read-aloud toggle appears only when a plugin is present. Its Value is true while
            // playing or paused, so a paused session still looks switched on. The icon shows pause
            // only while actually playing.
            if (ReadAloudPlugin != null)
            {
                actions.OpenComponent<SxToggleButton>(32);
                actions.AddComponentParameter(33, "Appearance", ButtonAppearance.Outline);
                actions.AddComponentParameter(34, "Shape", ButtonShape.Circle);
                actions.AddComponentParameter(35, "IconOnly", true);
                actions.AddComponentParameter(36, "Value", IsReadAloudPlaying || IsReadAloudPaused);
                actions.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<bool>(this, HandleHeaderReadAloudToggle));
                actions.AddComponentParameter(38, "Class", "reader-action-btn " + (IsReadAloudPlaying || IsReadAloudPaused ? "reader-action-btn--active" : ""));
                actions.AddComponentParameter(39, "Title", L("Reader.ReadAloud"));
                actions.AddAttribute(40, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(41, "i");
                    content.AddAttribute(42, "class", "fa-solid " + (IsReadAloudPlaying ? "fa-pause" : "fa-volume-high"));
                    content.AddAttribute(43, CssScope);
                    content.CloseElement();
                }));
                actions.CloseComponent();
            }
            // HeaderExtra is a caller-supplied fragment placed between the read-aloud toggle and
            // the style button. AddContent renders nothing for a null fragment.
            actions.AddContent(44, HeaderExtra);
            actions.AddMarkupContent(45, "\n            ");

            actions.OpenComponent<SxButton>(46);
            actions.AddComponentParameter(47, "Appearance", ButtonAppearance.Transparent);
            actions.AddComponentParameter(48, "Shape", ButtonShape.Circle);
            actions.AddComponentParameter(49, "IconOnly", true);
            actions.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleStylePanel));
            actions.AddComponentParameter(51, "Class", "reader-action-btn");
            actions.AddAttribute(52, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(53, "<i class=\"fa-solid fa-text-height\" b-1iirp229kv></i>");
            }));
            actions.CloseComponent();
            actions.AddMarkupContent(54, "\n            ");

            // The overflow menu groups navigation, unread jumps, bookmarks and panels, with
            // SxDivider separators between the groups. Its items are rebuilt on each render of the
            // fragment, so their Disabled flags follow current state.
            actions.OpenComponent<SxMenuButton>(55);
            actions.AddComponentParameter(56, "TriggerIcon", "bars");
            actions.AddComponentParameter(57, "TriggerAppearance", ButtonAppearance.Transparent);
            actions.AddComponentParameter(58, "TriggerShape", ButtonShape.Circle);
            actions.AddComponentParameter(59, "TriggerClass", "reader-action-btn reader-action-btn--menu");
            actions.AddAttribute(60, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<SxMenuItem>(61);
                menu.AddComponentParameter(62, "Text", L("Reader.Back"));
                menu.AddComponentParameter(63, "Icon", "arrow-left");
                menu.AddComponentParameter(64, "OnClick", EventCallback.Factory.Create(this, RequestClose));
                menu.CloseComponent();
                menu.AddMarkupContent(65, "\n                ");
                menu.OpenComponent<SxDivider>(66);
                menu.CloseComponent();
                menu.AddMarkupContent(67, "\n                ");

                menu.OpenComponent<SxMenuItem>(68);
                menu.AddComponentParameter(69, "Text", L("Reader.Prev"));
                menu.AddComponentParameter(70, "Icon", "chevron-left");
                // Disabled mirrors CanPrev and CanNext, so the items cannot be used at the first
                // or last chapter as those properties define it.
                menu.AddComponentParameter(71, "OnClick", EventCallback.Factory.Create(this, PrevChapterAsync));
                menu.AddComponentParameter(72, "Disabled", !CanPrev);
                menu.CloseComponent();
                menu.AddMarkupContent(73, "\n                ");

                menu.OpenComponent<SxMenuItem>(74);
                menu.AddComponentParameter(75, "Text", L("Reader.Next"));
                menu.AddComponentParameter(76, "Icon", "chevron-right");
                menu.AddComponentParameter(77, "OnClick", EventCallback.Factory.Create(this, NextChapterAsync));
                menu.AddComponentParameter(78, "Disabled", !CanNext);
                menu.CloseComponent();
                menu.AddMarkupContent(79, "\n                ");
                menu.OpenComponent<SxDivider>(80);
                menu.CloseComponent();
                menu.AddMarkupContent(81, "\n                ");

                menu.OpenComponent<SxMenuItem>(82);
                menu.AddComponentParameter(83, "Text", L("Reader.PrevUnread"));
                menu.AddComponentParameter(84, "Icon", "backward-step");
                menu.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create(this, OnMenuPrevUnread));
                // The unread items depend on the captured progress bar. While no scrubber has ever
                // rendered, _progressBarRef is null, so the null-conditional call yields null,
                // null != true is true, and the item is disabled. It is enabled only when
                // CanPrevUnread or CanNextUnread actually returns true.
                menu.AddComponentParameter(86, "Disabled", _progressBarRef?.CanPrevUnread() != true);
                menu.CloseComponent();
                menu.AddMarkupContent(87, "\n                ");

                menu.OpenComponent<SxMenuItem>(88);
                menu.AddComponentParameter(89, "Text", L("Reader.NextUnread"));
                menu.AddComponentParameter(90, "Icon", "forward-step");
                menu.AddComponentParameter(91, "OnClick", EventCallback.Factory.Create(this, OnMenuNextUnread));
                menu.AddComponentParameter(92, "Disabled", _progressBarRef?.CanNextUnread() != true);
                menu.CloseComponent();
                menu.AddMarkupContent(93, "\n                ");
                menu.OpenComponent<SxDivider>(94);
                menu.CloseComponent();
                menu.AddMarkupContent(95, "\n                ");

                menu.OpenComponent<SxMenuItem>(96);
                menu.AddComponentParameter(97, "Text", L("Reader.Bookmark"));
                menu.AddComponentParameter(98, "Icon", "bookmark");
                menu.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create(this, AddBookmarkAsync));
                // Guards bookmarking when no book is loaded. The fragment is normally produced
                // only when Book is non-null, but this flag still applies whenever the fragment
                // renders.
                menu.AddComponentParameter(100, "Disabled", Book == null);
                menu.CloseComponent();
                menu.AddMarkupContent(101, "\n                ");

                menu.OpenComponent<SxMenuItem>(102);
                menu.AddComponentParameter(103, "Text", L("Reader.Chapters"));
                menu.AddComponentParameter(104, "Icon", "list");
                menu.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create(this, ToggleChaptersPanel));
                menu.CloseComponent();
                menu.AddMarkupContent(106, "\n                ");

                menu.OpenComponent<SxMenuItem>(107);
                menu.AddComponentParameter(108, "Text", L("Reader.Bookmarks"));
                menu.AddComponentParameter(109, "Icon", "bookmark");
                menu.AddComponentParameter(110, "OnClick", EventCallback.Factory.Create(this, ToggleBookmarksPanel));
                menu.CloseComponent();
                menu.AddMarkupContent(111, "\n                ");
                menu.OpenComponent<SxDivider>(112);
                menu.CloseComponent();
                menu.AddMarkupContent(113, "\n                ");

                menu.OpenComponent<SxMenuItem>(114);
                menu.AddComponentParameter(115, "Text", L("Reader.PinProgressBar"));
                menu.AddComponentParameter(116, "Icon", "thumbtack");
                menu.AddComponentParameter(117, "OnClick", EventCallback.Factory.Create(this, TogglePinScrubber));
                // The pin item shows the active style while the scrubber is pinned.
                // TogglePinScrubber decides between the overlay and bottom-bar placements used
                // below.
                menu.AddComponentParameter(118, "Class", _pinScrubber ? "reader-menu-item--active" : "");
                menu.CloseComponent();
            }));
            actions.CloseComponent();
            actions.AddMarkupContent(119, "\n        ");
        };

        // Without nav-bar slots, the header is drawn here with the title and action area. The
        // actions themselves are added only once loading is done and a book exists, so the header
        // shows only the title while a book opens.
        if (!UseNavBarSlots)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "reader-header");
            builder.AddAttribute(122, CssScope);
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "reader-header-title");
            builder.AddAttribute(125, CssScope);
            builder.AddContent(126, TitleText);
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n            ");
            builder.OpenElement(128, "div");
            builder.AddAttribute(129, "class", "reader-header-actions");
            builder.AddAttribute(130, CssScope);
            if (!_isLoading && Book != null)
            {
                builder.AddContent(131, headerActions);
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            // With nav-bar slots, the fragment is published through NavBarActionsContent instead
            // of being rendered. It is set to null while loading, without a book, or when
            // SuppressDefaultActions is true. The assignment happens during every render and does
            // not trigger a render by itself.
            NavBarActionsContent = !_isLoading && Book != null && !SuppressDefaultActions ? headerActions : null;
        }

        // The floating bookmark button exists only in the standalone header layout and only after
        // loading with a book. Its class, title and icon switch together on
        // _isCurrentPageBookmarked, so it reads as filled with a remove tooltip when the current
        // page is bookmarked.
        if (!_isLoading && Book != null && !UseNavBarSlots)
        {
            builder.OpenElement(132, "button");
            builder.AddAttribute(133, "class", "reader-bookmark-fab " + (_isCurrentPageBookmarked ? "reader-bookmark-fab--active" : ""));
            builder.AddAttribute(134, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleBookmarkAsync));
            builder.AddAttribute(135, "title", _isCurrentPageBookmarked ? L("Reader.RemoveBookmark") : L("Reader.Bookmark"));
            builder.AddAttribute(136, CssScope);
            builder.OpenElement(137, "i");
            builder.AddAttribute(138, "class", _isCurrentPageBookmarked ? "fa-solid fa-bookmark" : "fa-regular fa-bookmark");
            builder.AddAttribute(139, CssScope);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Overlay placement of the scrubber: used only when it is shown and not pinned. A
        // full-screen backdrop comes first, and clicking it calls ToggleScrubber, which hides the
        // overlay again. Because this branch needs !_pinScrubber and the pinned branch needs
        // _pinScrubber, at most one ReadProgressBar exists at a time.
        if (_showScrubber && !_pinScrubber)
        {
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "reader-scrubber-backdrop");
            builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleScrubber));
            builder.AddAttribute(143, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(144, "\n        ");
            builder.OpenElement(145, "div");
            builder.AddAttribute(146, "class", "reader-scrubber");
            builder.AddAttribute(147, CssScope);
            // The preview label is rendered above the bar only while _scrubberLabel is non-null,
            // so a null label removes the element instead of showing an empty box.
            if (_scrubberLabel != null)
            {
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "class", "scrubber-preview");
                builder.AddAttribute(150, CssScope);
                builder.AddContent(151, _scrubberLabel);
                builder.CloseElement();
            }
            // This parameter list matches the pinned instance further down except for IsPinned;
            // the two must be kept in sync when parameters change. TotalChapters falls back to 0
            // through Book?.Chapters.Count ?? 0, since this branch does not check Book.
            builder.OpenComponent<ReadProgressBar>(152);
            builder.AddComponentParameter(153, "Fragments", _cfiFragments);
            builder.AddComponentParameter(154, "Pagination", _paginationData);
            builder.AddComponentParameter(155, "TotalChapters", Book?.Chapters.Count ?? 0);
            builder.AddComponentParameter(156, "CurrentPercentage", _scrubberValue);
            builder.AddComponentParameter(157, "CurrentChapterIndex", ChapterIndex);
            // ViewportEndPercentage is recomputed on every render, so the bar can mark where the
            // visible part of the content ends next to CurrentPercentage.
            builder.AddComponentParameter(158, "ViewportEndPercentage", CalculateViewportEndPercentage());
            builder.AddComponentParameter(159, "IsInteractive", true);
            builder.AddComponentParameter(160, "IsPinned", false);
            builder.AddComponentParameter(161, "BookMode", _showBookPage);
            builder.AddComponentParameter(162, "OnNavigate", EventCallback.Factory.Create<double>(this, OnScrubberValueChanged));
            builder.AddComponentParameter(163, "OnJumpNavigate", EventCallback.Factory.Create<double>(this, OnScrubberJumpTo));
            // Both scrubber placements write their instance into the same _progressBarRef. The
            // menu's unread items therefore query whichever bar rendered last.
            builder.AddComponentReferenceCapture(164, reference => _progressBarRef = (ReadProgressBar)reference);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The bottom bar exists only after loading with a book. It holds the pinned scrubber, when
        // pinned and shown, above the status bar.
        if (Book != null && !_isLoading)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "class", "reader-bottom-bar");
            builder.AddAttribute(167, CssScope);
            if (_showScrubber && _pinScrubber)
            {
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "reader-scrubber--pinned");
                builder.AddAttribute(170, CssScope);
                if (_scrubberLabel != null)
                {
                    builder.OpenElement(171, "div");
                    builder.AddAttribute(172, "class", "scrubber-preview");
                    builder.AddAttribute(173, CssScope);
                    builder.AddContent(174, _scrubberLabel);
                    builder.CloseElement();
                }
                // Pinned instance: same inputs and callbacks as the overlay one, but with IsPinned
                // true and no backdrop, so it stays visible in the bottom bar until unpinned or
                // hidden.
                builder.OpenComponent<ReadProgressBar>(175);
                builder.AddComponentParameter(176, "Fragments", _cfiFragments);
                builder.AddComponentParameter(177, "Pagination", _paginationData);
                builder.AddComponentParameter(178, "TotalChapters", Book?.Chapters.Count ?? 0);
                builder.AddComponentParameter(179, "CurrentPercentage", _scrubberValue);
                builder.AddComponentParameter(180, "CurrentChapterIndex", ChapterIndex);
                builder.AddComponentParameter(181, "ViewportEndPercentage", CalculateViewportEndPercentage());
                builder.AddComponentParameter(182, "IsInteractive", true);
                builder.AddComponentParameter(183, "IsPinned", true);
                builder.AddComponentParameter(184, "BookMode", _showBookPage);
                builder.AddComponentParameter(185, "OnNavigate", EventCallback.Factory.Create<double>(this, OnScrubberValueChanged));
                builder.AddComponentParameter(186, "OnJumpNavigate", EventCallback.Factory.Create<double>(this, OnScrubberJumpTo));
                builder.AddComponentReferenceCapture(187, reference => _progressBarRef = (ReadProgressBar)reference);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "reader-status-bar");
            // Clicking anywhere on the status bar toggles the scrubber. Child elements inherit
            // this unless they stop propagation.
            builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleScrubber));
            builder.AddAttribute(191, CssScope);
            builder.OpenElement(192, "span");
            builder.AddAttribute(193, "class", "status-chapter");
            builder.AddAttribute(194, CssScope);
            // ChapterIndex is zero-based and is shown one-based. With index 0 in a 12-chapter book
            // the text reads 1/12.
            builder.AddContent(195, ChapterIndex + 1);
            builder.AddContent(196, "/");
            builder.AddContent(197, Book?.Chapters.Count ?? 0);
            builder.CloseElement();
            builder.AddMarkupContent(198, "\n                ");

            builder.OpenElement(199, "span");
            builder.AddAttribute(200, "class", "status-page");
            builder.AddAttribute(201, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePageMode));
            // Stopping propagation means a click on the page counter only switches the page mode
            // through TogglePageMode. Without it, the same click would also bubble to the status
            // bar and open or close the scrubber.
            builder.AddEventStopPropagationAttribute(202, "onclick", true);
            builder.AddAttribute(203, CssScope);
            // In book-page mode with pagination data, the counter shows the page across the whole
            // book out of _paginationData.TotalPages. Otherwise it falls back to the page within
            // the current chapter, for example 3/17, from _chapterPage and _chapterTotalPages.
            if (_showBookPage && _paginationData != null)
            {
                builder.AddMarkupContent(204, "<i class=\"fa-solid fa-book-open status-page-icon\" b-1iirp229kv></i>");
                builder.AddContent(205, $"{CalculateGlobalPage()}/{_paginationData.TotalPages}");
            }
            else
            {
                builder.AddMarkupContent(206, "<i class=\"fa-regular fa-file-lines status-page-icon\" b-1iirp229kv></i>");
                builder.AddContent(207, $"{_chapterPage}/{_chapterTotalPages}");
            }
            builder.CloseElement();
            builder.AddMarkupContent(208, "\n                ");

            builder.OpenElement(209, "span");
            builder.AddAttribute(210, "class", "status-percent");
            builder.AddAttribute(211, CssScope);
            // F1 keeps one decimal, so a value of 42.345 is shown as 42.3%.
            builder.AddContent(212, $"{CalculateCurrentPercentage():F1}%");
            builder.CloseElement();
            // The completion badge appears only with pagination data and a completion above zero.
            // F0 rounds to whole percent, so 87.6 is shown as 88%.
            if (_paginationData != null && _completionPct > 0d)
            {
                builder.OpenElement(213, "span");
                builder.AddAttribute(214, "class", "status-completion");
                builder.AddAttribute(215, CssScope);
                builder.AddMarkupContent(216, "<i class=\"fa-solid fa-check-double\" b-1iirp229kv></i> ");
                builder.AddContent(217, $"{_completionPct:F0}%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // The navigation notice is a polite live region (role status, aria-live polite), so screen
        // readers announce its message without interrupting. The detail line is skipped when
        // blank.
        if (_navigationNotice != null)
        {
            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "class", "reader-navigation-notice");
            builder.AddAttribute(220, "role", "status");
            builder.AddAttribute(221, "aria-live", "polite");
            builder.AddAttribute(222, CssScope);
            builder.AddMarkupContent(223, "<i class=\"fa-solid fa-circle-notch fa-spin reader-navigation-notice-icon\" aria-hidden=\"true\" b-1iirp229kv></i>\n            ");
            builder.OpenElement(224, "div");
            builder.AddAttribute(225, "class", "reader-navigation-notice-copy");
            builder.AddAttribute(226, CssScope);
            builder.OpenElement(227, "span");
            builder.AddAttribute(228, "class", "reader-navigation-notice-title");
            builder.AddAttribute(229, CssScope);
            builder.AddContent(230, _navigationNotice.Message);
            builder.CloseElement();
            if (!string.IsNullOrWhiteSpace(_navigationNotice.Detail))
            {
                builder.OpenElement(231, "span");
                builder.AddAttribute(232, "class", "reader-navigation-notice-detail");
                builder.AddAttribute(233, CssScope);
                builder.AddContent(234, _navigationNotice.Detail);
                builder.CloseElement();
            }
            builder.CloseElement();
            // A cancel button appears only when the notice says the pending navigation can be
            // cancelled. It calls CancelPendingNavigationAsync.
            if (_navigationNotice.CanCancel)
            {
                builder.OpenElement(235, "button");
                builder.AddAttribute(236, "type", "button");
                builder.AddAttribute(237, "class", "reader-navigation-notice-cancel");
                builder.AddAttribute(238, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelPendingNavigationAsync));
                builder.AddAttribute(239, CssScope);
                builder.AddContent(240, L("Common.Cancel"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The toast shows any non-blank status text except preparation messages, whether or not
        // loading is still in progress. Clicking anywhere on it calls DismissStatus, and the xmark
        // icon is only a visual cue.
        if (!string.IsNullOrWhiteSpace(StatusMessage) && !IsLoadingPreparationStatus())
        {
            builder.OpenElement(241, "div");
            builder.AddAttribute(242, "class", "reader-toast");
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissStatus));
            builder.AddAttribute(244, CssScope);
            builder.OpenElement(245, "span");
            builder.AddAttribute(246, CssScope);
            builder.AddContent(247, StatusMessage);
            builder.CloseElement();
            builder.AddMarkupContent(248, "\n            <i class=\"fa-solid fa-xmark\" b-1iirp229kv></i>");
            builder.CloseElement();
        }

        // A single drawer serves all panels. It is open whenever ActivePanel is anything but None,
        // so opening a panel only means setting ActivePanel.
        builder.OpenComponent<SxDrawer>(249);
        builder.AddComponentParameter(250, "IsOpen", ActivePanel != ReaderPanel.None);
        // Only the close direction is handled: when the drawer reports false, for example after a
        // dismiss gesture, ClosePanel resets the state. A true value is ignored because panels are
        // opened through ActivePanel, not through the drawer.
        builder.AddComponentParameter(251, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, open =>
        {
            if (!open)
            {
                ClosePanel();
            }
        }));
        // Header text follows the active panel. Any other value, including None, yields an empty
        // header.
        var headerText = ActivePanel switch
        {
            ReaderPanel.Chapters => L("Reader.Chapters"),
            ReaderPanel.Style => L("Reader.Style"),
            ReaderPanel.Bookmarks => L("Reader.Bookmarks"),
            _ => ""
        };
        builder.AddComponentParameter(252, "HeaderText", headerText);
        builder.AddComponentParameter(253, "Position", DrawerPlacement.Right);
        // CSS min picks the smaller width. 24rem is 384px at a 16px root font, so on a 400px-wide
        // viewport 85vw gives 340px, which is used instead.
        builder.AddComponentParameter(254, "Width", "min(24rem, 85vw)");
        builder.AddAttribute(255, "ChildContent", (RenderFragment)(panel =>
        {
            if (ActivePanel == ReaderPanel.Chapters)
            {
                // A placeholder message replaces the list when there is no book or it has no
                // chapters, so the drawer is never silently empty.
                if (Book == null || Book.Chapters.Count == 0)
                {
                    panel.OpenElement(256, "p");
                    panel.AddAttribute(257, CssScope);
                    panel.AddContent(258, L("Reader.NoChapterMeta"));
                    panel.CloseElement();
                }
                else
                {
                    // C# gives each foreach iteration its own chapter variable, so every button's
                    // click lambda jumps to its own chapter.Index and not to the last one in the
                    // list.
                    foreach (var chapter in Book.Chapters)
                    {
                        panel.OpenElement(259, "div");
                        panel.AddAttribute(260, "class", "reader-panel-row");
                        panel.AddAttribute(261, CssScope);
                        panel.OpenComponent<SxButton>(262);
                        // The current chapter is highlighted by comparing chapter.Index with
                        // ChapterIndex. The label shows Index + 1, so index 4 is listed as "5. "
                        // followed by the title.
                        panel.AddComponentParameter(263, "Appearance", chapter.Index == ChapterIndex ? ButtonAppearance.Primary : ButtonAppearance.Subtle);
                        panel.AddComponentParameter(264, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpToChapterAsync(chapter.Index)));
                        panel.AddAttribute(265, "ChildContent", (RenderFragment)(content =>
                        {
                            content.AddContent(266, chapter.Index + 1);
                            content.AddContent(267, ". ");
                            content.AddContent(268, chapter.Title);
                        }));
                        panel.CloseComponent();
                        panel.CloseElement();
                    }
                }
            }
            else if (ActivePanel == ReaderPanel.Bookmarks)
            {
                // Bookmarks is read directly through Count, so it must be non-null whenever this
                // panel is open. An empty list shows the localized empty message.
                if (Bookmarks.Count == 0)
                {
                    panel.OpenElement(269, "p");
                    panel.AddAttribute(270, CssScope);
                    panel.AddContent(271, L("Reader.NoBookmarks"));
                    panel.CloseElement();
                }
                else
                {
                    foreach (var bookmark in Bookmarks)
                    {
                        panel.OpenElement(272, "div");
                        panel.AddAttribute(273, "class", "reader-panel-row reader-panel-row-split");
                        panel.AddAttribute(274, CssScope);
                        panel.OpenComponent<SxButton>(275);
                        panel.AddComponentParameter(276, "Appearance", ButtonAppearance.Subtle);
                        // Each row has two buttons: the first jumps to the bookmark's position
                        // through JumpToBookmarkCfiAsync, and the second deletes it by its Id.
                        panel.AddComponentParameter(277, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => JumpToBookmarkCfiAsync(bookmark)));
                        panel.AddAttribute(278, "ChildContent", (RenderFragment)(content =>
                        {
                            // A non-blank note is used as the label. Otherwise the localized
                            // "Reader.Chapter" text is used as a format string with the one-based
                            // chapter number as argument 0, so ChapterIndex 2 is filled in as 3.
                            if (!string.IsNullOrWhiteSpace(bookmark.Note))
                            {
                                content.OpenElement(279, "span");
                                content.AddAttribute(280, CssScope);
                                content.AddContent(281, bookmark.Note);
                                content.CloseElement();
                            }
                            else
                            {
                                content.AddContent(282, string.Format(L("Reader.Chapter"), bookmark.ChapterIndex + 1));
                            }
                        }));
                        panel.CloseComponent();
                        panel.AddMarkupContent(283, "\n                            ");
                        panel.OpenComponent<SxButton>(284);
                        panel.AddComponentParameter(285, "Appearance", ButtonAppearance.Subtle);
                        panel.AddComponentParameter(286, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteBookmarkAsync(bookmark.Id)));
                        panel.AddAttribute(287, "ChildContent", (RenderFragment)(content =>
                        {
                            content.AddContent(288, L("Reader.Delete"));
                        }));
                        panel.CloseComponent();
                        panel.CloseElement();
                    }
                }
            }
            else if (ActivePanel == ReaderPanel.Style)
            {
                // Theme
                panel.OpenElement(289, "div");
                panel.AddAttribute(290, "class", "style-section");
                panel.AddAttribute(291, CssScope);
                panel.OpenElement(292, "div");
                panel.AddAttribute(293, "class", "style-section-header");
                panel.AddAttribute(294, CssScope);
                panel.OpenElement(295, "span");
                panel.AddAttribute(296, "class", "style-section-label");
                panel.AddAttribute(297, CssScope);
                panel.AddMarkupContent(298, "<i class=\"fa-solid fa-palette\" b-1iirp229kv></i> ");
                panel.AddContent(299, L("Style.Theme"));
                panel.CloseElement();
                panel.AddMarkupContent(300, "\n                        ");
                panel.OpenElement(301, "div");
                panel.AddAttribute(302, "class", "style-toggle");
                panel.AddAttribute(303, CssScope);
                panel.OpenElement(304, "span");
                panel.AddAttribute(305, CssScope);
                panel.AddContent(306, L("Style.Invert"));
                panel.CloseElement();
                panel.AddMarkupContent(307, "\n                            ");
                // The invert switch works only while IsPresetTheme is true. For other theme
                // choices the switch is shown but disabled.
                panel.OpenComponent<SxSwitch>(308);
                panel.AddComponentParameter(309, "Value", _styleSettings.IsThemeInverted);
                panel.AddComponentParameter(310, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetInvertedAsync));
                panel.AddComponentParameter(311, "Size", "ControlSize.Small");
                panel.AddComponentParameter(312, "Disabled", !IsPresetTheme);
                panel.CloseComponent();
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(313, "\n                    ");
                panel.OpenElement(314, "div");
                panel.AddAttribute(315, "class", "style-preset-grid");
                panel.AddAttribute(316, CssScope);
                panel.OpenElement(317, "button");
                // A null Theme means the book's original styling, and "auto" is a separate fixed
                // value. Each button is marked active by comparing against its own value.
                panel.AddAttribute(318, "class", "style-preset-btn " + (_styleSettings.Theme == null ? "style-preset-btn--active" : ""));
                panel.AddAttribute(319, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeAsync(null)));
                panel.AddAttribute(320, CssScope);
                panel.AddContent(321, L("Style.Original"));
                panel.CloseElement();
                panel.AddMarkupContent(322, "\n                        ");
                panel.OpenElement(323, "button");
                panel.AddAttribute(324, "class", "style-preset-btn " + (_styleSettings.Theme == "auto" ? "style-preset-btn--active" : ""));
                panel.AddAttribute(325, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeAsync("auto")));
                panel.AddAttribute(326, CssScope);
                panel.AddContent(327, L("Style.Auto"));
                panel.CloseElement();
                // Preset themes are drawn from ThemePresets in list order. Each button is painted
                // with its preview colors so it shows how the theme will look.
                foreach (var theme in ThemePresets)
                {
                    // GetPreviewColors returns a tuple that is deconstructed into foreground and
                    // background. The foreground is used for both the text and the border.
                    var (foreground, background) = GetPreviewColors(theme);
                    panel.OpenElement(328, "button");
                    // Ordinal comparison matches the key exactly and case-sensitively. While Theme
                    // is null or "auto", no preset key matches, so only one of the buttons is
                    // marked active.
                    panel.AddAttribute(329, "class", "style-theme-btn " + (string.Equals(_styleSettings.Theme, theme.Key, StringComparison.Ordinal) ? "style-theme-btn--active" : ""));
                    panel.AddAttribute(330, "style", "background: " + background + "; color: " + foreground + "; border-color: " + foreground);
                    panel.AddAttribute(331, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeAsync(theme.Key)));
                    panel.AddAttribute(332, CssScope);
                    panel.AddContent(333, L(theme.TrKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.CloseElement();

                // Font
                panel.OpenElement(334, "div");
                panel.AddAttribute(335, "class", "style-section");
                panel.AddAttribute(336, CssScope);
                panel.OpenElement(337, "div");
                panel.AddAttribute(338, "class", "style-section-header");
                panel.AddAttribute(339, CssScope);
                panel.OpenElement(340, "span");
                panel.AddAttribute(341, "class", "style-section-label");
                panel.AddAttribute(342, CssScope);
                panel.AddMarkupContent(343, "<i class=\"fa-solid fa-font\" b-1iirp229kv></i> ");
                panel.AddContent(344, L("Style.Font"));
                panel.CloseElement();
                panel.AddMarkupContent(345, "\n                        ");
                panel.OpenElement(346, "div");
                panel.AddAttribute(347, "class", "style-toggle");
                panel.AddAttribute(348, CssScope);
                panel.OpenElement(349, "span");
                panel.AddAttribute(350, CssScope);
                panel.AddContent(351, L("Style.Bold"));
                panel.CloseElement();
                panel.AddMarkupContent(352, "\n                            ");
                panel.OpenComponent<SxSwitch>(353);
                panel.AddComponentParameter(354, "Value", _styleSettings.IsBold);
                panel.AddComponentParameter(355, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetBoldAsync));
                panel.AddComponentParameter(356, "Size", "ControlSize.Small");
                panel.CloseComponent();
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(357, "\n                    ");
                panel.OpenElement(358, "div");
                panel.AddAttribute(359, "class", "style-subsection-label");
                panel.AddAttribute(360, CssScope);
                panel.AddContent(361, L("Style.FontSize"));
                panel.CloseElement();
                panel.AddMarkupContent(362, "\n                    ");
                panel.OpenElement(363, "div");
                panel.AddAttribute(364, "class", "style-preset-grid");
                panel.AddAttribute(365, CssScope);
                // Each preset pairs a localization key for the label with the size applied on
                // click. IsFontSizeActive decides which button is highlighted, so the highlight
                // follows the helper's matching rule, not only exact equality.
                foreach (var (labelKey, size) in FontSizePresets)
                {
                    panel.OpenElement(366, "button");
                    panel.AddAttribute(367, "class", "style-preset-btn " + (IsFontSizeActive(size) ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(368, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFontSizeAsync(size)));
                    panel.AddAttribute(369, CssScope);
                    panel.AddContent(370, L(labelKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.AddMarkupContent(371, "\n                    ");
                panel.OpenElement(372, "div");
                panel.AddAttribute(373, "class", "style-subsection-label");
                panel.AddAttribute(374, CssScope);
                panel.AddContent(375, L("Style.FontFamily"));
                panel.CloseElement();
                panel.AddMarkupContent(376, "\n                    ");
                panel.OpenElement(377, "div");
                panel.AddAttribute(378, "class", "style-font-current");
                // This handler only flips local state; there is no async work and nothing is
                // saved. Because the callback is created with this component as receiver, Blazor
                // re-renders the component after it runs, which shows or hides the list.
                panel.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    _isFontListVisible = !_isFontListVisible;
                }));
                panel.AddAttribute(380, CssScope);
                panel.OpenElement(381, "span");
                // The current-font row previews itself by applying CurrentFontCss as its
                // font-family. The label falls back to the localized "Original" when
                // CurrentFontKey is null.
                panel.AddAttribute(382, "style", "font-family: " + CurrentFontCss);
                panel.AddAttribute(383, CssScope);
                panel.AddContent(384, CurrentFontKey ?? L("Style.Original"));
                panel.CloseElement();
                panel.AddMarkupContent(385, "\n                        ");
                panel.OpenElement(386, "i");
                panel.AddAttribute(387, "class", "fa-solid " + (_isFontListVisible ? "fa-angle-down" : "fa-angle-right"));
                panel.AddAttribute(388, CssScope);
                panel.CloseElement();
                panel.CloseElement();
                // The family list is rendered only while expanded. The first entry resets to the
                // original font by passing null, and it is active when CurrentFontKey is null.
                if (_isFontListVisible)
                {
                    panel.OpenElement(389, "div");
                    panel.AddAttribute(390, "class", "style-preset-grid");
                    panel.AddAttribute(391, CssScope);
                    panel.OpenElement(392, "button");
                    panel.AddAttribute(393, "class", "style-preset-btn " + (CurrentFontKey == null ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(394, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFontFamilyKeyAsync(null)));
                    panel.AddAttribute(395, CssScope);
                    panel.AddContent(396, L("Style.Original"));
                    panel.CloseElement();
                    // Each family entry uses its Key as the label and for the active check, and
                    // its Value as the CSS font-family for the preview, so an entry's name is
                    // shown in its own font.
                    foreach (var family in CurrentFontFamilies)
                    {
                        panel.OpenElement(397, "button");
                        panel.AddAttribute(398, "class", "style-preset-btn " + (string.Equals(CurrentFontKey, family.Key, StringComparison.Ordinal) ? "style-preset-btn--active" : ""));
                        panel.AddAttribute(399, "style", "font-family: " + family.Value);
                        panel.AddAttribute(400, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetFontFamilyKeyAsync(family.Key)));
                        panel.AddAttribute(401, CssScope);
                        panel.AddContent(402, family.Key);
                        panel.CloseElement();
                    }
                    panel.CloseElement();
                }
                panel.CloseElement();

                // Layout
                panel.OpenElement(403, "div");
                panel.AddAttribute(404, "class", "style-section");
                panel.AddAttribute(405, CssScope);
                panel.OpenElement(406, "div");
                panel.AddAttribute(407, "class", "style-section-header");
                panel.AddAttribute(408, CssScope);
                panel.OpenElement(409, "span");
                panel.AddAttribute(410, "class", "style-section-label");
                panel.AddAttribute(411, CssScope);
                panel.AddMarkupContent(412, "<i class=\"fa-solid fa-align-justify\" b-1iirp229kv></i> ");
                panel.AddContent(413, L("Style.Layout"));
                panel.CloseElement();
                panel.AddMarkupContent(414, "\n                        ");
                panel.OpenElement(415, "div");
                panel.AddAttribute(416, "class", "style-toggle");
                panel.AddAttribute(417, CssScope);
                panel.OpenElement(418, "span");
                panel.AddAttribute(419, CssScope);
                panel.AddContent(420, L("Style.Justify"));
                panel.CloseElement();
                panel.AddMarkupContent(421, "\n                            ");
                panel.OpenComponent<SxSwitch>(422);
                panel.AddComponentParameter(423, "Value", _styleSettings.IsJustified);
                panel.AddComponentParameter(424, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetJustifyAsync));
                panel.AddComponentParameter(425, "Size", "ControlSize.Small");
                panel.CloseComponent();
                panel.CloseElement();
                panel.CloseElement();
                panel.CloseElement();

                // Scroll mode
                panel.OpenElement(426, "div");
                panel.AddAttribute(427, "class", "style-section");
                panel.AddAttribute(428, CssScope);
                panel.OpenElement(429, "div");
                panel.AddAttribute(430, "class", "style-section-header");
                panel.AddAttribute(431, CssScope);
                panel.OpenElement(432, "span");
                panel.AddAttribute(433, "class", "style-section-label");
                panel.AddAttribute(434, CssScope);
                panel.AddMarkupContent(435, "<i class=\"fa-solid fa-arrows-up-down-left-right\" b-1iirp229kv></i> ");
                panel.AddContent(436, L("Style.ScrollMode"));
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(437, "\n                    ");
                panel.OpenElement(438, "div");
                panel.AddAttribute(439, "class", "style-preset-grid");
                panel.AddAttribute(440, CssScope);
                // Choosing a mode here can change IsVerticalScrollMode. On the next render the
                // columns section below then appears or disappears, and the stage's --v-scroll
                // modifier changes with it.
                foreach (var (labelKey, mode) in ScrollModePresets)
                {
                    panel.OpenElement(441, "button");
                    panel.AddAttribute(442, "class", "style-preset-btn " + (IsScrollModeActive(mode) ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(443, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetScrollModeAsync(mode)));
                    panel.AddAttribute(444, CssScope);
                    panel.AddContent(445, L(labelKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.CloseElement();

                // Columns
                if (!IsVerticalScrollMode)
                {
                    panel.OpenElement(446, "div");
                    panel.AddAttribute(447, "class", "style-section");
                    panel.AddAttribute(448, CssScope);
                    panel.OpenElement(449, "div");
                    panel.AddAttribute(450, "class", "style-section-header");
                    panel.AddAttribute(451, CssScope);
                    panel.OpenElement(452, "span");
                    panel.AddAttribute(453, "class", "style-section-label");
                    panel.AddAttribute(454, CssScope);
                    panel.AddMarkupContent(455, "<i class=\"fa-solid fa-columns\" b-1iirp229kv></i> ");
                    panel.AddContent(456, L("Style.Columns"));
                    panel.CloseElement();
                    panel.AddMarkupContent(457, "\n                        ");
                    panel.OpenElement(458, "div");
                    panel.AddAttribute(459, "class", "style-toggle");
                    panel.AddAttribute(460, CssScope);
                    panel.OpenElement(461, "span");
                    panel.AddAttribute(462, CssScope);
                    panel.AddContent(463, L("Style.ColumnDivider"));
                    panel.CloseElement();
                    panel.AddMarkupContent(464, "\n                            ");
                    panel.OpenComponent<SxSwitch>(465);
                    panel.AddComponentParameter(466, "Value", _styleSettings.ShowColumnDivider);
                    panel.AddComponentParameter(467, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetColumnDividerAsync));
                    panel.AddComponentParameter(468, "Size", "ControlSize.Small");
                    panel.CloseComponent();
                    panel.CloseElement();
                    panel.CloseElement();
                    panel.AddMarkupContent(469, "\n                    ");
                    panel.OpenElement(470, "div");
                    panel.AddAttribute(471, "class", "style-preset-grid");
                    panel.AddAttribute(472, CssScope);
                    // Column mode, gap and minimum-width rows follow the same pattern: buttons
                    // from a preset list, highlighted through the matching IsXActive helper, each
                    // calling its setter with the value captured for that iteration.
                    foreach (var (labelKey, mode) in ColumnModePresets)
                    {
                        panel.OpenElement(473, "button");
                        panel.AddAttribute(474, "class", "style-preset-btn " + (IsColumnModeActive(mode) ? "style-preset-btn--active" : ""));
                        panel.AddAttribute(475, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnModeAsync(mode)));
                        panel.AddAttribute(476, CssScope);
                        panel.AddContent(477, L(labelKey));
                        panel.CloseElement();
                    }
                    panel.CloseElement();
                    panel.AddMarkupContent(478, "\n\n                    ");

                    panel.OpenElement(479, "div");
                    panel.AddAttribute(480, "class", "style-subsection-label");
                    panel.AddAttribute(481, CssScope);
                    panel.AddContent(482, L("Style.ColumnGap"));
                    panel.CloseElement();
                    panel.AddMarkupContent(483, "\n                    ");
                    panel.OpenElement(484, "div");
                    panel.AddAttribute(485, "class", "style-preset-grid");
                    panel.AddAttribute(486, CssScope);
                    foreach (var (labelKey, gap) in ColumnGapPresets)
                    {
                        panel.OpenElement(487, "button");
                        panel.AddAttribute(488, "class", "style-preset-btn " + (IsColumnGapActive(gap) ? "style-preset-btn--active" : ""));
                        panel.AddAttribute(489, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetColumnGapAsync(gap)));
                        panel.AddAttribute(490, CssScope);
                        panel.AddContent(491, L(labelKey));
                        panel.CloseElement();
                    }
                    panel.CloseElement();
                    panel.AddMarkupContent(492, "\n\n                    ");

                    panel.OpenElement(493, "div");
                    panel.AddAttribute(494, "class", "style-subsection-label");
                    panel.AddAttribute(495, CssScope);
                    panel.AddContent(496, L("Style.MinColumnWidth"));
                    panel.CloseElement();
                    panel.AddMarkupContent(497, "\n                    ");
                    panel.OpenElement(498, "div");
                    panel.AddAttribute(499, "class", "style-preset-grid");
                    panel.AddAttribute(500, CssScope);
                    foreach (var (labelKey, width) in MinColumnWidthPresets)
                    {
                        panel.OpenElement(501, "button");
                        panel.AddAttribute(502, "class", "style-preset-btn " + (IsMinColumnWidthActive(width) ? "style-preset-btn--active" : ""));
                        panel.AddAttribute(503, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetMinColumnWidthAsync(width)));
                        panel.AddAttribute(504, CssScope);
                        panel.AddContent(505, L(labelKey));
                        panel.CloseElement();
                    }
                    panel.CloseElement();
                    panel.AddMarkupContent(506, "\n                    ");
                    // An informational note about column width is placed after the width presets
                    // and is still inside the columns section, so it is hidden in vertical scroll
                    // mode as well.
                    panel.OpenElement(507, "div");
                    panel.AddAttribute(508, "class", "style-hint-note");
                    panel.AddAttribute(509, CssScope);
                    panel.AddMarkupContent(510, "<i class=\"fa-solid fa-circle-info\" b-1iirp229kv></i> ");
                    panel.AddContent(511, L("Style.ColumnWidthHint"));
                    panel.CloseElement();
                    panel.CloseElement();
                }

                // Line height
                panel.OpenElement(512, "div");
                panel.AddAttribute(513, "class", "style-section");
                panel.AddAttribute(514, CssScope);
                panel.OpenElement(515, "div");
                panel.AddAttribute(516, "class", "style-section-header");
                panel.AddAttribute(517, CssScope);
                panel.OpenElement(518, "span");
                panel.AddAttribute(519, "class", "style-section-label");
                panel.AddAttribute(520, CssScope);
                panel.AddMarkupContent(521, "<i class=\"fa-solid fa-arrows-up-down\" b-1iirp229kv></i> ");
                panel.AddContent(522, L("Style.LineHeight"));
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(523, "\n                    ");
                panel.OpenElement(524, "div");
                panel.AddAttribute(525, "class", "style-preset-grid");
                panel.AddAttribute(526, CssScope);
                // Line height, letter spacing and word spacing each render a labelled preset grid.
                // Each button's active state comes from its own helper and its click passes the
                // tuple's value to the matching setter.
                foreach (var (labelKey, lineHeight) in LineHeightPresets)
                {
                    panel.OpenElement(527, "button");
                    panel.AddAttribute(528, "class", "style-preset-btn " + (IsLineHeightActive(lineHeight) ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(529, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLineHeightAsync(lineHeight)));
                    panel.AddAttribute(530, CssScope);
                    panel.AddContent(531, L(labelKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.CloseElement();

                // Letter spacing
                panel.OpenElement(532, "div");
                panel.AddAttribute(533, "class", "style-section");
                panel.AddAttribute(534, CssScope);
                panel.OpenElement(535, "div");
                panel.AddAttribute(536, "class", "style-section-header");
                panel.AddAttribute(537, CssScope);
                panel.OpenElement(538, "span");
                panel.AddAttribute(539, "class", "style-section-label");
                panel.AddAttribute(540, CssScope);
                panel.AddMarkupContent(541, "<i class=\"fa-solid fa-left-right\" b-1iirp229kv></i> ");
                panel.AddContent(542, L("Style.LetterSpacing"));
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(543, "\n                    ");
                panel.OpenElement(544, "div");
                panel.AddAttribute(545, "class", "style-preset-grid");
                panel.AddAttribute(546, CssScope);
                // The loop variable is named spacing here and in the word-spacing loop below. The
                // two loops are separate scopes, so each closure captures its own value.
                foreach (var (labelKey, spacing) in LetterSpacingPresets)
                {
                    panel.OpenElement(547, "button");
                    panel.AddAttribute(548, "class", "style-preset-btn " + (IsLetterSpacingActive(spacing) ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(549, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLetterSpacingAsync(spacing)));
                    panel.AddAttribute(550, CssScope);
                    panel.AddContent(551, L(labelKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.CloseElement();

                // Word spacing
                panel.OpenElement(552, "div");
                panel.AddAttribute(553, "class", "style-section");
                panel.AddAttribute(554, CssScope);
                panel.OpenElement(555, "div");
                panel.AddAttribute(556, "class", "style-section-header");
                panel.AddAttribute(557, CssScope);
                panel.OpenElement(558, "span");
                panel.AddAttribute(559, "class", "style-section-label");
                panel.AddAttribute(560, CssScope);
                panel.AddMarkupContent(561, "<i class=\"fa-solid fa-arrows-left-right\" b-1iirp229kv></i> ");
                panel.AddContent(562, L("Style.WordSpacing"));
                panel.CloseElement();
                panel.CloseElement();
                panel.AddMarkupContent(563, "\n                    ");
                panel.OpenElement(564, "div");
                panel.AddAttribute(565, "class", "style-preset-grid");
                panel.AddAttribute(566, CssScope);
                foreach (var (labelKey, spacing) in WordSpacingPresets)
                {
                    panel.OpenElement(567, "button");
                    panel.AddAttribute(568, "class", "style-preset-btn " + (IsWordSpacingActive(spacing) ? "style-preset-btn--active" : ""));
                    panel.AddAttribute(569, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetWordSpacingAsync(spacing)));
                    panel.AddAttribute(570, CssScope);
                    panel.AddContent(571, L(labelKey));
                    panel.CloseElement();
                }
                panel.CloseElement();
                panel.CloseElement();
            }
        }));
        // Closes the drawer component and then the root page element opened at the start, which
        // completes the tree with every open call matched.
        builder.CloseComponent();
        builder.CloseElement();
    }
}
