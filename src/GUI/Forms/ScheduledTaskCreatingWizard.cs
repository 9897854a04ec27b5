/*
 * Runs a five-page wizard dialog that collects a scheduled task's name, summary, trigger type,
 * trigger settings and executor, then saves the task and closes with an OK result. Each page is an
 * element array in _pageElements, indexed by the Page enum. The Next and Previous handlers pick
 * the target page from the runtime type of _task. BuildTask creates _task when leaving the first
 * page, FillExtraInformationForTask copies the trigger page's controls into it, and
 * BuildTaskExecutor attaches the executor on finish. When an existing task is edited,
 * InitializeElements fills the controls from it first. On finish the task file is moved or deleted
 * when the name changed, and the edits are copied back into the existing object when the trigger
 * type is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using ConcreteUI;
using ConcreteUI.Controls;
using ConcreteUI.Graphics;
using ConcreteUI.Graphics.Native.DirectWrite;
using ConcreteUI.Layout;
using ConcreteUI.Theme;
using ConcreteUI.Utils;
using ConcreteUI.Window;
using LorriVo.Common.Extensions;
using LorriVo.Common.Helpers;
using LorriVo.Common.Text;
using LorriVo.Common.Threading;
using LorriVo.PrivateComLib.Localization;
using LorriVo.Windows.GUI.Controls;
using LorriVo.Windows.GUI.Utils;
using LorriVo.Windows.Native;
using LorriVo.Windows.Scheduling;
using LorriVo.Windows.Scheduling.Executors;
using LorriVo.Windows.Scheduling.Helpers;
using LorriVo.Windows.Scheduling.Tasks;

namespace LorriVo.Windows.GUI.Forms
{
    /// <summary>
    /// Wizard window whose pages are laid out once in InitializeElements; only the last page
    /// changes its element set at run time, when a command-style executor is picked.
    /// </summary>
    internal sealed class ScheduledTaskCreatingWizard : WizardWindow
    {
        /// <summary>
        /// One input method shared by every text box; it is created in InitializeElements before
        /// any page is built, because each TextBox constructor takes it.
        /// </summary>
        private InputMethod ime;
        private readonly ILocalizationProvider _localizationProvider;
        /// <summary>
        /// The task being edited, or null for a new task or an external source; only this field
        /// drives the name-occupied exemption, the file move or delete, and the copy-back on
        /// finish.
        /// </summary>
        private readonly ScheduledTask _previousTask;
        /// <summary>
        /// Always the task passed in, even from an external source; it is read only to prefill the
        /// controls.
        /// </summary>
        private readonly ScheduledTask previousTaskJustReference;
        /// <summary>
        /// Working task: replaced on every Next from the first page (null when validation fails),
        /// given its executor on finish, and possibly swapped for _previousTask there.
        /// </summary>
        private ScheduledTask _task;

        /// <summary>
        /// Group holding the command or script text box, built only when an executor at index 2 or
        /// 3 is first chosen; other readers use GetValueDirectly with a null-conditional access and
        /// so treat a group that does not exist yet as no text.
        /// </summary>
        private readonly LazyTiny<Placeholder> _commandBoxGroupLazy;

        private Button previousPageButton;
        private Button nextPageButton;
        private ConcreteUI.Controls.TextBox taskNameBox;
        private ConcreteUI.Controls.TextBox taskSummaryBox;
        private ConcreteUI.Controls.TextBox triggerDelayBox;
        private ConcreteUI.Controls.TextBox triggerIntervalBox;
        private ConcreteUI.Controls.TextBox systemTimeYearBox;
        private ConcreteUI.Controls.TextBox systemTimeMonthBox;
        private ConcreteUI.Controls.TextBox systemTimeDayBox;
        private ConcreteUI.Controls.TextBox systemTimeHourBox;
        private ConcreteUI.Controls.TextBox systemTimeMinuteBox;
        private ConcreteUI.Controls.TextBox systemTimeSecondBox;
        private ConcreteUI.Controls.TextBox taskMainFilterBox;
        private ConcreteUI.Controls.TextBox taskExtraFilterBox;
        private ComboBox taskTriggerBox;
        private ComboBox taskExecutorBox;
        private ComboBox triggerDelayUnitBox;
        private ComboBox triggerIntervalUnitBox;
        private ComboBox systemTimeDayOfWeekBox;

        /// <summary>
        /// Null until the first page succeeds; after finishing it may be the edited _previousTask
        /// instance rather than a newly created object.
        /// </summary>
        public ScheduledTask Result => _task;

        public ScheduledTaskCreatingWizard(CoreWindow parent, ILocalizationProvider provider) : base(parent)
        {
            // Assigned before InitializeBaseInformation, which reads the provider for the window
            // text.
            _localizationProvider = provider;
            _commandBoxGroupLazy = new LazyTiny<Placeholder>(CreateCommandBoxGroup, LazyThreadSafetyMode.ExecutionAndPublication);
            InitializeBaseInformation();
            ResizeRedraw = false;
            // PageTitles starts out holding key suffixes; each is replaced in place by its
            // localized title, and the matching description comes from the same key plus
            // ".description". For example, index 0 reads
            // "scheduled_task_creating_wizard.page.basic_information".
            for (int i = 0, count = PageTitles.Length; i < count; i++)
            {
                string key = "scheduled_task_creating_wizard.page." + PageTitles[i];
                PageTitles[i] = provider[key];
                PageDescriptions[i] = provider[key + ".description"];
            }
        }

        public ScheduledTaskCreatingWizard(CoreWindow parent, ILocalizationProvider provider, ScheduledTask previousTask, bool isExternalSource)
            : this(parent, provider)
        {
            // For an external source the task only prefills the form: no file is moved or deleted,
            // no copy-back happens, and its name is checked for occupation like any new name.
            _previousTask = isExternalSource ? null : previousTask;
            previousTaskJustReference = previousTask;
        }

        private void InitializeBaseInformation()
        {
            // The fixed client size matters because several pages use Height / 2 as a fixed anchor
            // for their central row.
            ClientSize = new System.Drawing.Size(730, 365);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            Name = "ServerCreatingWizard";
            Text = _localizationProvider["scheduled_task_creating_wizard"];
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Icon = GUI.Utils.StaticResources.appIcon;
        }

        /// <summary>
        /// Starts at -1 so the first call, including the one InitializeElements makes, always lays
        /// out the page.
        /// </summary>
        private int _lastTaskExecutorBoxIndex = -1;
        /// <summary>
        /// Switches the last page between a single executor row and that row plus the command box
        /// group; the repeated-index check skips relayout when the same item is clicked again.
        /// </summary>
        private void TaskExecutorBox_ItemClicked(object sender, EventArgs e)
        {
            int index = taskExecutorBox.SelectedIndex;
            if (_lastTaskExecutorBoxIndex == index)
                return;
            _lastTaskExecutorBoxIndex = index;
            UIElement[] page5Elements = _pageElements[4];
            // Indices 2 and 3 are the two executor types whose content is typed into the command
            // box; the label and watermark set below are the only difference between them.
            bool showingCommandBox = index switch
            {
                2 => true,
                3 => true,
                _ => false
            };
            if (showingCommandBox)
            {
                // Reading Value creates the group on first use; CreateCommandBoxGroup reads
                // _pageElements[4][0], which is already set by then.
                Placeholder placeholder = _commandBoxGroupLazy.Value;
                UIElement oldElement = page5Elements[0];
                // The executor row is moved to the top of the page so the group, whose Top follows
                // this row's Bottom + 6, can fill the space down to the buttons.
                oldElement.SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6);
                oldElement.SetLayoutVariable(LayoutProperty.Bottom, null);
                // Slot 1 of the page array is shown by GetRenderingElements, so placing the group
                // here makes it render after the resize.
                page5Elements[1] = placeholder;
                // The group is not in _pageElements when ApplyThemeCore runs at startup, so it is
                // themed here each time it is shown.
                IThemeResourceProvider provider = GetThemeResourceProvider();
                if (provider != null)
                {
                    placeholder.ApplyTheme(provider);
                }
                // FirstChild and LastChild are the label and text box added in
                // CreateCommandBoxGroup; both executor types share one text box, so its text
                // survives switching between index 2 and 3.
                if (placeholder.FirstChild is Label textBoxLabel && placeholder.LastChild is ConcreteUI.Controls.TextBox textBox)
                {
                    ILocalizationProvider localizationProvider = _localizationProvider;
                    switch (index)
                    {
                        case 2:
                            textBoxLabel.Text = localizationProvider["scheduled_task_creating_wizard.task_commands.label"];
                            textBox.Watermark = localizationProvider["scheduled_task_creating_wizard.task_commands.watermark"];
                            break;
                        case 3:
                            textBoxLabel.Text = localizationProvider["scheduled_task_creating_wizard.task_batch_scripts.label"];
                            textBox.Watermark = localizationProvider["scheduled_task_creating_wizard.task_batch_scripts.watermark"];
                            break;
                    }
                }
            }
            else
            {
                // Any other executor restores the single-row layout: the row's top anchor is
                // cleared, its bottom is pinned to Height / 2, and slot 1 goes back to null so the
                // group is hidden.
                UIElement oldElement = page5Elements[0];
                oldElement.SetLayoutVariable(LayoutProperty.Top, null);
                oldElement.SetLayoutVariable(LayoutProperty.Bottom, Height / 2);
                page5Elements[1] = null;
            }
            // Layout variables changed above take effect only after the window recomputes its
            // layout.
            TriggerResize();
        }

        /// <summary>
        /// Filters text typed or pasted into the name box, dropping control characters and
        /// characters that are invalid in file names, because the name becomes the task's file
        /// name.
        /// </summary>
        private unsafe void TaskNameBox_TextChanging(object sender, TextChangingEventArgs e)
        {
            string text = e.Text;
            // Pinning a string yields a pointer to its characters followed by a '\0' terminator,
            // which both loops use as their end mark.
            fixed (char* ptr = text)
            {
                char* cur = ptr;
                if (*cur == '\0')
                    return;
                string filenameInvalidCharsInString = FileSystemUtils.GetFilenameInvalidCharsInString();
                // The first pass finds the first rejected character; when none is found the text
                // is left untouched and nothing is allocated.
                while (*cur != '\0')
                {
                    if (char.IsControl(*cur) || SequenceHelper.Contains(filenameInvalidCharsInString, *cur))
                        break;
                    cur++;
                }
                if (*cur == '\0')
                    return;
                StringBuilderTiny sb = default;
                // The result is never longer than the input, so the stack buffer is sized to the
                // text, capped at 2048 characters.
                int bufferLength = Math.Min(text.Length, 2048);
                char* buffer = stackalloc char[bufferLength];
                sb.SetStartPointer(buffer, bufferLength);
                // The clean prefix is copied in one call and the rest is filtered one character at
                // a time. For "ab\tc" the prefix "ab" is copied, the tab is skipped, and the
                // result is "abc".
                sb.Append(ptr, (int)(cur - ptr));
                while (*cur != '\0')
                {
                    if (!char.IsControl(*cur) && !SequenceHelper.Contains(filenameInvalidCharsInString, *cur))
                        sb.Append(*cur);
                    cur++;
                }
                e.Text = sb.ToString();
                // Disposed only after ToString has copied the characters out.
                sb.Dispose();
            }
        }

        /// <summary>
        /// Moves forward one page, or on the last page validates the executor, updates files, saves
        /// and closes.
        /// </summary>
        private void NextPageButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            ScheduledTask task = null;
            Page nextPage = Page.None;
            switch ((Page)CurrentPage)
            {
                case Page.BasicInformation:
                    // Every Next from the first page builds a fresh task from the controls. The
                    // trigger controls keep their values, so they are applied again when leaving
                    // the trigger page.
                    task = BuildTask();
                    _task = task;
                    // A null task from failed validation matches the discard arm and yields
                    // ExecuteInformation; the null check further down then returns, so the wizard
                    // stays on the first page. Trigger types without a page of their own go
                    // straight to ExecuteInformation.
                    nextPage = task switch
                    {
                        AfterStartedScheduledTask => Page.AfterStartedTaskInformation,
                        SystemTimeScheduledTask => Page.SystemTimeTaskInformation,
                        MessageFilterScheduledTask => Page.MessageFilterTaskInformation,
                        _ => Page.ExecuteInformation,
                    };
                    break;
                case Page.AfterStartedTaskInformation:
                case Page.SystemTimeTaskInformation:
                case Page.MessageFilterTaskInformation:
                    // Trigger pages only move to the last page; their values are written by
                    // FillExtraInformationForTask below.
                    task = _task;
                    nextPage = Page.ExecuteInformation;
                    break;
                case Page.ExecuteInformation:
                    ScheduledTask previousTask = _previousTask;
                    task = _task;
                    if (task is null)
                        return;
                    TaskExecutor taskExecutor = BuildTaskExecutor();
                    // An EmptyTaskExecutor is rejected without a message, so the dialog simply
                    // stays open.
                    if (taskExecutor is null || taskExecutor is EmptyTaskExecutor)
                        return;
                    task.Executor = taskExecutor;
                    if (previousTask != null)
                    {
                        string previousTaskName = previousTask.Name;
                        string currentTaskName = task.Name;
                        // Names equal ignoring case mean the same task file; names that differ
                        // beyond case take the else branch, which deletes the old file.
                        if (string.Equals(previousTaskName, currentTaskName, StringComparison.OrdinalIgnoreCase))
                        {
                            // A case-only rename moves the old file to the new casing; any
                            // exception is swallowed and the save below still runs.
                            if (!string.Equals(previousTaskName, currentTaskName, StringComparison.Ordinal))
                            {
                                try
                                {
                                    File.Move(ScheduledTaskHelper.GetTaskFilePath(previousTaskName), ScheduledTaskHelper.GetTaskFilePath(currentTaskName));
                                }
                                catch (Exception) { }
                            }
                            string originalType = previousTask.GetTypeId();
                            string currentType = task.GetTypeId();
                            // With the same trigger type, the new values are copied into the
                            // existing object. References to previousTask elsewhere then see the
                            // edit, Result returns it, and the temporary task is disposed.
                            if (string.Equals(originalType, currentType))
                            {
                                task.CopyTo(previousTask);
                                if (task is IDisposable disposable)
                                {
                                    disposable.Dispose();
                                }
                                _task = task = previousTask;
                            }
                        }
                        else
                        {
                            // The task was renamed, so the old file is removed and Save below
                            // writes the file under the new name.
                            File.Delete(ScheduledTaskHelper.GetTaskFilePath(previousTaskName));
                        }
                    }
                    // The saved object is either the new task or _previousTask updated in place;
                    // Result returns whichever _task now holds.
                    task.Save(true);
                    DialogResult = System.Windows.Forms.DialogResult.OK;
                    Close();
                    return;
            }
            // Guards the page index before it is used with PageTitles; Page.None means the current
            // page had no forward route.
            if ((int)nextPage <= (int)Page.None || (int)nextPage >= (int)Page._Last)
                return;
            if (nextPage == Page.ExecuteInformation)
            {
                // Leaving a trigger page, or the first page for a type with no trigger page,
                // writes the trigger values into the task. A validation failure keeps the wizard
                // on the current page.
                if (task is null || !FillExtraInformationForTask(task))
                    return;
                DisposeHelper.SwapDisposeWeak(ref _task, task);
                // The last page's button finishes the wizard, so it is relabelled; the resize is
                // needed because the button is sized to its text.
                string buttonText = _localizationProvider["scheduled_task_creating_wizard.next_page.done"];
                nextPageButton.Text = buttonText;
                TriggerResize();
            }
            int destPageIndex = (int)nextPage;
            // Title and description are set from the target index before CurrentPage switches the
            // visible elements.
            Title = PageTitles[destPageIndex];
            TitleDescription = PageDescriptions[destPageIndex];
            CurrentPage = destPageIndex;
        }

        /// <summary>
        /// Goes back one page. From the last page it returns to the trigger page that matches
        /// _task's type, or to the first page when that type has none. The first page has no back
        /// route and stays as Page.None.
        /// </summary>
        private void PreviousPageButton_Click(UIElement sender, in MouseInteractEventArgs args)
        {
            Page previousPage = Page.None;
            switch ((Page)CurrentPage)
            {
                case Page.AfterStartedTaskInformation:
                case Page.SystemTimeTaskInformation:
                case Page.MessageFilterTaskInformation:
                    previousPage = Page.BasicInformation;
                    break;
                case Page.ExecuteInformation:
                    previousPage = _task switch
                    {
                        AfterStartedScheduledTask => Page.AfterStartedTaskInformation,
                        SystemTimeScheduledTask => Page.SystemTimeTaskInformation,
                        MessageFilterScheduledTask => Page.MessageFilterTaskInformation,
                        _ => Page.BasicInformation,
                    };
                    break;
            }
            if ((int)previousPage <= (int)Page.None || (int)previousPage >= (int)Page._Last)
                return;
            // CurrentPage still holds the page being left here, so only leaving the last page
            // restores the normal Next label.
            if ((Page)CurrentPage == Page.ExecuteInformation)
            {
                nextPageButton.Text = _localizationProvider["scheduled_task_creating_wizard.next_page"];
                TriggerResize();
            }
            int destPageIndex = (int)previousPage;
            Title = PageTitles[destPageIndex];
            TitleDescription = PageDescriptions[destPageIndex];
            CurrentPage = destPageIndex;
        }

        /// <summary>
        /// Shared by every combo box in the wizard, so its dropdown list is shown as the window's
        /// overlay element.
        /// </summary>
        private void ComboBox_RequestDropdownListOpening(object sender, DropdownListEventArgs e)
        {
            ChangeOverlayElement<ComboBoxDropdownList>(e.DropdownList);
        }

        /// <summary>
        /// Copies the visible trigger page's controls into the task. It returns false after showing
        /// a message when a required value is missing, and true for trigger types that have no
        /// page.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private bool FillExtraInformationForTask(ScheduledTask task)
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            switch (task)
            {
                case AfterStartedScheduledTask afterStartedScheduledTask:
                    {
                        // The delay must parse to a positive integer; empty text, text that is not
                        // a number, and 0 are all rejected.
                        if (!int.TryParse(triggerDelayBox.Text, out int delayTime) || delayTime <= 0)
                        {
                            User32.MessageBox(Handle, localizationProvider["message.scheduled_task_trigger_time_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                            return false;
                        }
                        afterStartedScheduledTask.DelayTime = delayTime;
                        // The unit index is cast straight to ScheduledTaskTimeUnit, so the unit
                        // list from GetTimeUnitStrings must follow the enum order. For example,
                        // "5" with the second item selected gives DelayTime 5 and unit
                        // (ScheduledTaskTimeUnit)1.
                        afterStartedScheduledTask.DelayTimeUnit = (ScheduledTaskTimeUnit)triggerDelayUnitBox.SelectedIndex;
                        // Any value that parses is stored as typed; an empty or non-numeric
                        // interval box stores a period of 0 seconds.
                        if (int.TryParse(triggerIntervalBox.Text, out int intervalTime))
                        {
                            afterStartedScheduledTask.PeriodTime = intervalTime;
                            afterStartedScheduledTask.PeriodTimeUnit = (ScheduledTaskTimeUnit)triggerIntervalUnitBox.SelectedIndex;
                        }
                        else
                        {
                            afterStartedScheduledTask.PeriodTime = 0;
                            afterStartedScheduledTask.PeriodTimeUnit = ScheduledTaskTimeUnit.Second;
                        }
                        break;
                    }
                case SystemTimeScheduledTask systemTimeScheduledTask:
                    // Each field becomes -1 when its check box left the input disabled or the text
                    // is not an integer, so -1 means the field is not used.
                    systemTimeScheduledTask.Year = GetTextBoxValue(systemTimeYearBox, -1);
                    systemTimeScheduledTask.Month = GetTextBoxValue(systemTimeMonthBox, -1);
                    systemTimeScheduledTask.Day = GetTextBoxValue(systemTimeDayBox, -1);
                    systemTimeScheduledTask.DayOfWeek = GetComboBoxValue(systemTimeDayOfWeekBox, -1);
                    systemTimeScheduledTask.Hour = GetTextBoxValue(systemTimeHourBox, -1);
                    systemTimeScheduledTask.Minute = GetTextBoxValue(systemTimeMinuteBox, -1);
                    systemTimeScheduledTask.Second = GetTextBoxValue(systemTimeSecondBox, -1);
                    // After the rejection message every field is reset to -1, so the task object
                    // keeps no partial time; the controls still show what the user typed.
                    if (!systemTimeScheduledTask.IsValid)
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_trigger_time_is_not_filled.any"], "LorriVo", MessageBoxFlags.IconHand);
                        systemTimeScheduledTask.Year = -1;
                        systemTimeScheduledTask.Month = -1;
                        systemTimeScheduledTask.Day = -1;
                        systemTimeScheduledTask.DayOfWeek = -1;
                        systemTimeScheduledTask.Hour = -1;
                        systemTimeScheduledTask.Minute = -1;
                        systemTimeScheduledTask.Second = -1;
                        return false;
                    }
                    break;
                case MessageFilterScheduledTask messageFilterScheduledTask:
                    string mainFilterString = taskMainFilterBox.Text;
                    // Only the main filter is required, and whitespace counts as empty; the extra
                    // patterns are stored exactly as typed, including empty text.
                    if (string.IsNullOrWhiteSpace(mainFilterString))
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_main_filter_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                        return false;
                    }
                    messageFilterScheduledTask.MainFilterPattern = mainFilterString;
                    messageFilterScheduledTask.ExtraFilterPatterns = taskExtraFilterBox.Text;
                    break;
            }
            return true;
        }

        /// <summary>
        /// Validates the first page and creates a task of the chosen trigger type. Each failure
        /// shows a message and returns null, and the caller then stays on the page.
        /// </summary>
        private unsafe ScheduledTask BuildTask()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            ScheduledTask previousTask = _previousTask;
            string taskName = taskNameBox.Text;
            if (string.IsNullOrEmpty(taskName))
            {
                User32.MessageBox(Handle, localizationProvider["message.scheduled_task_name_cannot_be_empty"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            // The same character set that TaskNameBox_TextChanging filters out; this pass catches
            // any such character that is still in the name.
            string filenameInvalidChars = FileSystemUtils.GetFilenameInvalidCharsInString();
            fixed (char* chars = taskName)
            {
                char* ch = chars;
                while (*ch != '\0')
                {
                    if (char.IsControl(*ch) || SequenceHelper.Contains(filenameInvalidChars, *ch))
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_name_is_invalid"], "LorriVo", MessageBoxFlags.IconHand);
                        return null;
                    }
                    ch++;
                }
            }
            // Keeping the edited task's exact name (an ordinal comparison) skips the file check.
            // Any other name is rejected when its task file already exists, and with no previous
            // task every existing name counts.
            if (!string.Equals(taskName, previousTask?.Name) && File.Exists(ScheduledTaskHelper.GetTaskFilePath(taskName)))
            {
                User32.MessageBox(Handle, localizationProvider["message.scheduled_task_name_is_occupied"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            string summary = taskSummaryBox.Text;
            int typeIndex = taskTriggerBox.SelectedIndex;
            // -1 means nothing is selected in the trigger combo box.
            if (typeIndex < 0)
            {
                User32.MessageBox(Handle, localizationProvider["message.scheduled_task_trigger_is_not_choosed"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            // Combo box item i was added from TaskTriggerTypeIds[i] during page setup, so the
            // selected index maps directly to the type id.
            ScheduledTask result = ScheduledTask.Create(ScheduledTaskTypeRegister.GetTypeFromTypeId(TaskTriggerTypeIds[typeIndex]), taskName, summary);
            if (result is null)
            {
                User32.MessageBox(Handle, localizationProvider["message.failed_to_create_scheduled_task"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Creates the executor chosen on the last page and fills it from the shared command box
        /// when it is a command or batch-script type. Other executor types are returned as created.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private TaskExecutor BuildTaskExecutor()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            int typeIndex = taskExecutorBox.SelectedIndex;
            if (typeIndex < 0)
            {
                User32.MessageBox(Handle, localizationProvider["message.scheduled_task_executor_is_not_choosed"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            // As with triggers, item i of the executor combo box corresponds to
            // TaskExecutorTypeIds[i].
            TaskExecutor result = TaskExecutor.Create(TaskExecutorTypeRegister.GetTypeFromTypeId(TaskExecutorTypeIds[typeIndex]));
            if (result is null)
            {
                User32.MessageBox(Handle, localizationProvider["message.failed_to_create_scheduled_task"], "LorriVo", MessageBoxFlags.IconHand);
                return null;
            }
            switch (result)
            {
                case ConsoleCommandTaskExecutor consoleCommandTaskExecutor:
                    string commandString = _commandBoxGroupLazy.GetValueDirectly()?.LastChild is ConcreteUI.Controls.TextBox commandTextBox ? commandTextBox.Text : null;
                    if (string.IsNullOrEmpty(commandString))
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_command_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                        return null;
                    }
                    // Only '\n' splits lines, so any '\r' stays inside its line, and empty lines
                    // are kept as entries.
                    string[] cmds = commandString.Split('\n', StringSplitOptions.None);
                    bool validateFailed = true;
                    // At least one non-empty line is required. "\n\n" splits into three empty
                    // strings and is rejected, while "dir\n" gives ["dir", ""] and both entries
                    // are stored.
                    for (int i = 0, length = cmds.Length; i < length; i++)
                    {
                        if (!string.IsNullOrEmpty(cmds[i]))
                        {
                            validateFailed = false;
                            break;
                        }
                    }
                    if (validateFailed)
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_command_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                        return null;
                    }
                    consoleCommandTaskExecutor.Commands = cmds;
                    break;
                case BatchScriptTaskExecutor batchScriptTaskExecutor:
                    string batchString = _commandBoxGroupLazy.GetValueDirectly()?.LastChild is ConcreteUI.Controls.TextBox batchTextBox ? batchTextBox.Text : null;
                    if (string.IsNullOrEmpty(batchString))
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_batch_script_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                        return null;
                    }
                    // Same split and non-empty check as the command case, applied to the batch
                    // script lines.
                    string[] batches = batchString.Split('\n', StringSplitOptions.None);
                    bool batchValidateFailed = true;
                    for (int i = 0, length = batches.Length; i < length; i++)
                    {
                        if (!string.IsNullOrEmpty(batches[i]))
                        {
                            batchValidateFailed = false;
                            break;
                        }
                    }
                    if (batchValidateFailed)
                    {
                        User32.MessageBox(Handle, localizationProvider["message.scheduled_task_batch_script_is_empty"], "LorriVo", MessageBoxFlags.IconHand);
                        return null;
                    }
                    batchScriptTaskExecutor.Scripts = batches;
                    break;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetComboBoxValue(ComboBox comboBox, int defaultValue)
        {
            // A disabled combo box means its check box is off, so the field reports the default;
            // an enabled box may still return -1 when nothing is selected.
            if (!comboBox.Enabled)
                return defaultValue;
            return comboBox.SelectedIndex;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int GetTextBoxValue(ConcreteUI.Controls.TextBox textBox, int defaultValue)
        {
            // Disabled or non-integer text yields the default, so "" gives -1 and "07" gives 7.
            if (!textBox.Enabled || !int.TryParse(textBox.Text, out int value))
                return defaultValue;
            return value;
        }

        /// <summary>
        /// Themes every page's elements, not only the visible page, then re-measures the unit combo
        /// boxes because their width depends on the theme font.
        /// </summary>
        protected override void ApplyThemeCore(IThemeResourceProvider provider)
        {
            base.ApplyThemeCore(provider);
            foreach (UIElement[] elements in _pageElements)
            {
                UIElementHelper.ApplyTheme(provider, elements, elements.Length);
            }
            string fontName = provider.FontName;
            SetComboBoxWidthCalculation(triggerDelayUnitBox, fontName);
            SetComboBoxWidthCalculation(triggerIntervalUnitBox, fontName);
        }

        /// <summary>
        /// Sets a fixed width from the widest item text in the given font, so the unit box fits its
        /// longest label.
        /// </summary>
        private static void SetComboBoxWidthCalculation(ComboBox comboBox, string fontName)
        {
            using (var dwriteTextFormat = SharedResources.DWriteFactory.CreateTextFormat(fontName, comboBox.FontSize, DWriteFontWeight.Normal, DWriteFontStyle.Normal, DWriteFontStretch.Normal))
            {
                float maxWidth = 0;
                // Each item is measured with no wrapping limit, giving its natural single-line
                // width.
                foreach (string str in comboBox.Items)
                {
                    using (var dwriteTextLayout = SharedResources.DWriteFactory.CreateTextLayout(str, dwriteTextFormat, float.PositiveInfinity, float.PositiveInfinity))
                    {
                        maxWidth = Math.Max(maxWidth, dwriteTextLayout.GetMetrics().Width);
                    }
                }
                // The width is rounded up to a whole pixel, then 12 is added along with the box's
                // own height. A widest text of 40.3 gives 40 + 1 + 12 = 53 plus the height.
                comboBox.SetLayoutVariable(LayoutProperty.Width, comboBox.GetLayoutReference(LayoutProperty.Height) + LayoutVariable.Fixed((int)maxWidth + (maxWidth > (int)maxWidth ? 1 : 0) + 12));
            }
        }

        /// <summary>
        /// Prefills one system-time text field. elements[index] is the input and elements[index +
        /// 1] is its check box; a negative value means the field is unused.
        /// </summary>
        private static void CheckValueAndSetSystemTimeTextField(UIElement[] elements, int index, int value)
        {
            if (elements[index] is not ConcreteUI.Controls.TextBox textBox || elements[index + 1] is not CheckBox textCheckBox)
                return;
            if (value < 0)
            {
                textBox.Enabled = false;
                textBox.Text = string.Empty;
                textCheckBox.Checked = false;
            }
            else
            {
                textBox.Enabled = true;
                // "D" formats the value as plain decimal digits, matching what the numeric-only
                // input filter accepts.
                textBox.Text = value.ToString("D");
                textCheckBox.Checked = true;
            }
        }

        /// <summary>
        /// Prefills the day-of-week field; a value outside the item range is shown as unused, just
        /// like a negative one.
        /// </summary>
        private static void CheckValueAndSetSystemTimeSelectionField(UIElement[] elements, int index, int value)
        {
            if (elements[index] is not ComboBox comboBox || elements[index + 1] is not CheckBox textCheckBox)
                return;
            if (value < 0 || value >= comboBox.Items.Count)
            {
                comboBox.Enabled = false;
                comboBox.SelectedIndex = -1;
                textCheckBox.Checked = false;
            }
            else
            {
                comboBox.Enabled = true;
                comboBox.SelectedIndex = value;
                textCheckBox.Checked = true;
            }
        }

        /// <summary>
        /// Key suffixes in Page enum order, replaced by localized titles in the constructor, so
        /// index n is always page n's title.
        /// </summary>
        private readonly string[] PageTitles = new string[]
        {
            "basic_information",
            "after_started_task_information",
            "system_time_task_information",
            "message_filter_task_information",
            "execute_information"
        };

        /// <summary>
        /// Filled by the constructor with the localized description for each page index.
        /// </summary>
        private readonly string[] PageDescriptions = new string[5];

        /// <summary>
        /// Ordered type ids; the combo box items are added in this order, so SelectedIndex i
        /// selects id i.
        /// </summary>
        private readonly string[] TaskTriggerTypeIds = ScheduledTaskTypeRegister.RegisteredScheduledTaskTypeIds;
        private readonly string[] TaskExecutorTypeIds = TaskExecutorTypeRegister.RegisteredTaskExecutorTypeIds;

        /// <summary>
        /// One element array per Page value; slot 1 of the last page is swapped at run time by
        /// TaskExecutorBox_ItemClicked.
        /// </summary>
        private readonly UIElement[][] _pageElements = new UIElement[5][];

        /// <summary>
        /// Returns the live array, so a slot replaced in it appears at the next layout.
        /// </summary>
        protected override IEnumerable<UIElement> GetRenderingElements(int pageIndex)
        {
            return _pageElements[pageIndex];
        }

        /// <summary>
        /// Builds all pages and shows the first one. The control bar must be built before the
        /// pages, because every page's array and several anchors reference the two buttons.
        /// </summary>
        protected override void InitializeElements()
        {
            _ = _localizationProvider;
            ime = new InputMethod(this);
            InitializePageControlBar();
            InitializeBasicInformationPageElements();
            InitializeAfterStartedTaskInformationPageElements();
            InitializeSystemTimeTaskInformationPageElements();
            InitializeMessageFilterTaskInformationPageElements();
            InitializeExecuteInformationPageElements();
            int index = 0;
            Title = PageTitles[index];
            TitleDescription = PageDescriptions[index];
            CurrentPage = index;

            // Prefill runs for external sources too; only _previousTask is cleared for them.
            ScheduledTask task = previousTaskJustReference;
            if (task is null)
                return;
            taskNameBox.Text = task.Name;
            taskSummaryBox.Text = task.Summary;
            // IndexOf returns -1 for an unregistered type id, which leaves the trigger unselected,
            // and BuildTask then asks the user to choose one.
            taskTriggerBox.SelectedIndex = Array.IndexOf(ScheduledTaskTypeRegister.RegisteredScheduledTaskTypeIds, task.GetTypeId());
            switch (task)
            {
                case AfterStartedScheduledTask afterStartedScheduledTask:
                    triggerDelayBox.Text = afterStartedScheduledTask.DelayTime.ToString();
                    triggerDelayUnitBox.SelectedIndex = (int)afterStartedScheduledTask.DelayTimeUnit;

                    // A period of 0 or less is shown as "0" with the first unit, which
                    // FillExtraInformationForTask reads back as a period of 0.
                    int intervalTime = afterStartedScheduledTask.PeriodTime;
                    if (intervalTime > 0)
                    {
                        triggerIntervalBox.Text = intervalTime.ToString();
                        triggerIntervalUnitBox.SelectedIndex = (int)afterStartedScheduledTask.PeriodTimeUnit;
                    }
                    else
                    {
                        triggerIntervalBox.Text = "0";
                        triggerIntervalUnitBox.SelectedIndex = 0;
                    }
                    break;
                case SystemTimeScheduledTask systemTimeScheduledTask:
                    // The indices 1, 4, 7, 10, 13, 16 and 19 are the input controls of the
                    // label/input/check box triples, in the order year, month, day, day of week,
                    // hour, minute, second.
                    UIElement[] elements = _pageElements[2];
                    CheckValueAndSetSystemTimeTextField(elements, 1, systemTimeScheduledTask.Year);
                    CheckValueAndSetSystemTimeTextField(elements, 4, systemTimeScheduledTask.Month);
                    CheckValueAndSetSystemTimeTextField(elements, 7, systemTimeScheduledTask.Day);
                    CheckValueAndSetSystemTimeSelectionField(elements, 10, systemTimeScheduledTask.DayOfWeek);
                    CheckValueAndSetSystemTimeTextField(elements, 13, systemTimeScheduledTask.Hour);
                    CheckValueAndSetSystemTimeTextField(elements, 16, systemTimeScheduledTask.Minute);
                    CheckValueAndSetSystemTimeTextField(elements, 19, systemTimeScheduledTask.Second);
                    break;
                case MessageFilterScheduledTask messageFilterScheduledTask:
                    taskMainFilterBox.Text = messageFilterScheduledTask.MainFilterPattern;
                    taskExtraFilterBox.Text = messageFilterScheduledTask.ExtraFilterPatterns;
                    break;
            }
            TaskExecutor executor = task.Executor;
            taskExecutorBox.SelectedIndex = Array.IndexOf(TaskExecutorTypeRegister.RegisteredTaskExecutorTypeIds, executor.GetTypeId());
            // Called directly so the last page's layout, and the command group for index 2 or 3,
            // exist before the block below looks for the text box.
            TaskExecutorBox_ItemClicked(taskExecutorBox, EventArgs.Empty);
            if (_commandBoxGroupLazy.GetValueDirectly()?.LastChild is ConcreteUI.Controls.TextBox commandTextBox)
            {
                switch (executor)
                {
                    case ConsoleCommandTaskExecutor consoleCommandTaskExecutor:
                        // Joins the non-null entries with '\n', the inverse of the split in
                        // BuildTaskExecutor; empty strings are kept, so blank lines come back as
                        // they were saved.
                        commandTextBox.Text = StringHelper.FilteredJoin('\n', val => val is not null, consoleCommandTaskExecutor.Commands);
                        break;
                    case BatchScriptTaskExecutor batchScriptTaskExecutor:
                        commandTextBox.Text = StringHelper.FilteredJoin('\n', val => val is not null, batchScriptTaskExecutor.Scripts);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the two navigation buttons, anchored bottom-right with 6 px margins, with
        /// Previous to the left of Next. The same two instances are placed in several page arrays.
        /// </summary>
        private void InitializePageControlBar()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            nextPageButton = new Button(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.next_page"]
            }.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6)
            .WithAutoWidth().WithAutoHeight();

            previousPageButton = new Button(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.previous_page"]
            }.SetLayoutVariable(LayoutProperty.Right, nextPageButton.GetLayoutReference(LayoutProperty.Left) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, LayoutVariable.PageReference(LayoutProperty.Bottom) - 6)
            .WithAutoWidth().WithAutoHeight();

            nextPageButton.Click += NextPageButton_Click;
            previousPageButton.Click += PreviousPageButton_Click;
        }

        /// <summary>
        /// Lays out the first page from the trigger label at Height / 2: the trigger box goes below
        /// it, and each element above takes its Bottom from the Top of the element built before it.
        /// </summary>
        private void InitializeBasicInformationPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            Label taskTriggerLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.task_trigger.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Top, Height / 2)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .WithAutoHeight();

            taskTriggerBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, taskTriggerLabel.GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
                .WithAutoHeight();

            taskSummaryBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                Watermark = localizationProvider["scheduled_task_creating_wizard.task_summary.watermark"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, taskTriggerLabel.GetLayoutReference(LayoutProperty.Top) - 6)
            .WithAutoHeight();

            Label taskSummaryLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.task_summary.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, taskSummaryBox.GetLayoutReference(LayoutProperty.Top) - 6)
            .WithAutoHeight();

            taskNameBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                Watermark = localizationProvider["scheduled_task_creating_wizard.task_name.watermark"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, taskSummaryLabel.GetLayoutReference(LayoutProperty.Top) - 6)
            .WithAutoHeight();

            Label taskNameLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.task_name.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, taskNameBox.GetLayoutReference(LayoutProperty.Top) - 6)
            .WithAutoHeight();

            // Items are added in TaskTriggerTypeIds order, which BuildTask relies on to map the
            // selection back to a type id.
            IList<string> items = taskTriggerBox.Items;
            string[] typeIds = TaskTriggerTypeIds;
            for (int i = 0, length = typeIds.Length; i < length; i++)
            {
                items.Add(localizationProvider["scheduled_task.type." + typeIds[i]]);
            }

            taskNameBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            taskSummaryBox.RequestContextMenu += TextBoxUtils.TextBox_RequestContextMenu;
            taskNameBox.TextChanging += TaskNameBox_TextChanging;
            taskTriggerBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;

            // The first page has no Previous button, since PreviousPageButton_Click has no route
            // back from it.
            _pageElements[0] = new UIElement[]
            {
                taskNameLabel, taskNameBox, taskSummaryLabel, taskSummaryBox, taskTriggerLabel, taskTriggerBox, nextPageButton
            };
        }

        /// <summary>
        /// Builds two rows, delay above interval, with the interval row's bottom at Height / 2.
        /// Each row is label, text box, unit combo box, and the label and unit box take their
        /// height and bottom from the text box.
        /// </summary>
        private void InitializeAfterStartedTaskInformationPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            triggerIntervalUnitBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            triggerIntervalBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                Watermark = localizationProvider["scheduled_task_creating_wizard.after_started.interval.watermark"]
            }.SetLayoutVariable(LayoutProperty.Right, triggerIntervalUnitBox.GetLayoutReference(LayoutProperty.Left) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, Height / 2)
            .WithAutoHeight();

            Label triggerIntervalLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.after_started.interval.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Bottom, triggerIntervalBox.GetLayoutReference(LayoutProperty.Bottom))
            .SetLayoutVariable(LayoutProperty.Height, triggerIntervalBox.GetLayoutReference(LayoutProperty.Height))
            .WithAutoWidth();

            // The text box's left edge can only be tied to the label after the label exists, so it
            // is set here.
            triggerIntervalBox
                .SetLayoutVariable(LayoutProperty.Left, triggerIntervalLabel.GetLayoutReference(LayoutProperty.Right) + 6);

            triggerIntervalUnitBox
                .SetLayoutVariable(LayoutProperty.Height, triggerIntervalBox.GetLayoutReference(LayoutProperty.Height))
                .SetLayoutVariable(LayoutProperty.Bottom, triggerIntervalBox.GetLayoutReference(LayoutProperty.Bottom));

            triggerDelayUnitBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);

            triggerDelayBox = new ConcreteUI.Controls.TextBox(this, ime)
                .SetLayoutVariable(LayoutProperty.Right, triggerDelayUnitBox.GetLayoutReference(LayoutProperty.Left) - 6)
                .SetLayoutVariable(LayoutProperty.Bottom, triggerIntervalLabel.GetLayoutReference(LayoutProperty.Top) - 6)
                .WithAutoHeight();

            Label triggerDelayLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.after_started.delay.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Bottom, triggerDelayBox.GetLayoutReference(LayoutProperty.Bottom))
            .SetLayoutVariable(LayoutProperty.Height, triggerDelayBox.GetLayoutReference(LayoutProperty.Height))
            .WithAutoWidth();

            triggerDelayBox
                .SetLayoutVariable(LayoutProperty.Left, triggerDelayLabel.GetLayoutReference(LayoutProperty.Right) + 6);

            triggerDelayUnitBox
                .SetLayoutVariable(LayoutProperty.Height, triggerDelayBox.GetLayoutReference(LayoutProperty.Height))
                .SetLayoutVariable(LayoutProperty.Bottom, triggerDelayBox.GetLayoutReference(LayoutProperty.Bottom));

            triggerDelayUnitBox.Items.AddRange(ScheduledTaskHelper.GetTimeUnitStrings());
            triggerIntervalUnitBox.Items.AddRange(ScheduledTaskHelper.GetTimeUnitStrings());
            // Both units start on the first one, so a task saved without picking one gets a valid
            // unit.
            triggerDelayUnitBox.SelectedIndex = triggerIntervalUnitBox.SelectedIndex = 0;

            triggerDelayUnitBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            triggerIntervalUnitBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;

            _pageElements[1] = new UIElement[]
            {
                triggerDelayLabel, triggerDelayBox, triggerDelayUnitBox, triggerIntervalLabel, triggerIntervalBox, triggerIntervalUnitBox, previousPageButton, nextPageButton
            };
        }

        /// <summary>
        /// Builds seven rows of label, input and enable check box. Every input starts disabled, so
        /// a field stays -1 until its check box is ticked.
        /// </summary>
        private void InitializeSystemTimeTaskInformationPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            string[] fieldNames = new string[]
            {
                "year", "month", "day", "day_of_week", "hour", "minute", "second"
            };
            (Label, UIElement, CheckBox)[] fields = new (Label, UIElement, CheckBox)[7];
            string checkBoxText = localizationProvider["scheduled_task_creating_wizard.system_time.enable_specific_field"];
            for (int i = 0; i < 7; i++)
            {
                Label label = new Label(this)
                {
                    Text = localizationProvider["scheduled_task_creating_wizard.system_time." + fieldNames[i] + ".label"]
                }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
                .WithAutoWidth();
                CheckBox checkBox = new CheckBox(this)
                {
                    Text = checkBoxText
                }.SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
                .WithAutoWidth();
                fields[i] = (label, null, checkBox);
                // A per-iteration copy of i is captured, because the lambda runs later, when the
                // shared loop variable would already be 7.
                int finalIndex = i;
                checkBox.CheckedChanged += (object sender, EventArgs e) =>
                {
                    if (sender is not CheckBox checkBox)
                        return;
                    // Item2 is still null while this loop runs; the inputs are assigned below,
                    // before any check box event can fire.
                    UIElement elem = fields[finalIndex].Item2;
                    if (elem is ConcreteUI.Controls.TextBox textBox)
                    {
                        textBox.Enabled = checkBox.Checked;
                        return;
                    }
                    else if (elem is ComboBox selectionBox)
                    {
                        if (checkBox.Checked)
                        {
                            // Turning on day of week with nothing selected picks the first day, so
                            // an enabled combo box always yields a valid index.
                            if (selectionBox.SelectedIndex == -1)
                                selectionBox.SelectedIndex = 0;
                            selectionBox.Enabled = true;
                        }
                        else
                        {
                            selectionBox.Enabled = false;
                        }
                    }
                };
            }
            ref var yearFields = ref fields[0];
            ref var monthFields = ref fields[1];
            ref var dayFields = ref fields[2];
            ref var dayOfWeekFields = ref fields[3];
            ref var hourFields = ref fields[4];
            ref var minuteFields = ref fields[5];
            ref var secondFields = ref fields[6];
            yearFields.Item2 = systemTimeYearBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false,
            }.WithAutoHeight();
            monthFields.Item2 = systemTimeMonthBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false
            }.WithAutoHeight();
            dayFields.Item2 = systemTimeDayBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false
            }.WithAutoHeight();
            dayOfWeekFields.Item2 = systemTimeDayOfWeekBox = new ComboBox(this)
            {
                Enabled = false
            }.WithAutoHeight();
            hourFields.Item2 = systemTimeHourBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false
            }.WithAutoHeight();
            minuteFields.Item2 = systemTimeMinuteBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false
            }.WithAutoHeight();
            secondFields.Item2 = systemTimeSecondBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                IMEEnabled = false,
                Enabled = false
            }.WithAutoHeight();
            // Horizontally each input spans from its label's right edge to its check box's left
            // edge, and the label and check box match the input's height.
            for (int i = 0; i < 7; i++)
            {
                ref var current = ref fields[i];
                UIElement elem = current.Item2;
                elem.SetLayoutVariable(LayoutProperty.Left, current.Item1.GetLayoutReference(LayoutProperty.Right) + 6)
                    .SetLayoutVariable(LayoutProperty.Right, current.Item3.GetLayoutReference(LayoutProperty.Left) - 6);
                LayoutVariable height = current.Item2.GetLayoutReference(LayoutProperty.Height);
                current.Item1.SetLayoutVariable(LayoutProperty.Height, height);
                current.Item3.SetLayoutVariable(LayoutProperty.Height, height);
            }
            // Rows 0 to 2 (year, month, day) stack upward, each ending 6 px above the next row's
            // input.
            for (int i = 0; i < 3; i++)
            {
                ref var current = ref fields[i];
                LayoutVariable bottom = fields[i + 1].Item2.GetLayoutReference(LayoutProperty.Top) - 6;
                current.Item1.SetLayoutVariable(LayoutProperty.Bottom, bottom);
                current.Item2.SetLayoutVariable(LayoutProperty.Bottom, bottom);
                current.Item3.SetLayoutVariable(LayoutProperty.Bottom, bottom);
            }
            // Day of week is the anchor row, with its top fixed at Height / 2.
            ref var topFields = ref fields[3];
            LayoutVariable top = LayoutVariable.Fixed(Height / 2);
            topFields.Item1.SetLayoutVariable(LayoutProperty.Top, top);
            topFields.Item2.SetLayoutVariable(LayoutProperty.Top, top);
            topFields.Item3.SetLayoutVariable(LayoutProperty.Top, top);
            // Rows 4 to 6 (hour, minute, second) stack downward, each starting 6 px below the
            // previous row's input.
            for (int i = 4; i < 7; i++)
            {
                ref var current = ref fields[i];
                LayoutVariable bottom = fields[i - 1].Item2.GetLayoutReference(LayoutProperty.Bottom) + 6;
                current.Item1.SetLayoutVariable(LayoutProperty.Top, bottom);
                current.Item2.SetLayoutVariable(LayoutProperty.Top, bottom);
                current.Item3.SetLayoutVariable(LayoutProperty.Top, bottom);
            }
            // 7 triples plus the two buttons make 23 slots; row i's input sits at i * 3 + 1, the
            // index the prefill in InitializeElements uses.
            UIElement[] elements = new UIElement[23];
            for (int i = 0; i < 7; i++)
            {
                ref var current = ref fields[i];
                int baseIndex = i * 3;
                elements[baseIndex] = current.Item1;
                elements[baseIndex + 1] = current.Item2;
                elements[baseIndex + 2] = current.Item3;
            }
            elements[21] = previousPageButton;
            elements[22] = nextPageButton;

            systemTimeDayOfWeekBox.Items.AddRange(ScheduledTaskHelper.GetDayOfWeekStrings());
            systemTimeDayOfWeekBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            // The time inputs accept digits only and have the IME disabled, so the text parsed by
            // GetTextBoxValue is numeric.
            systemTimeYearBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            systemTimeMonthBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            systemTimeDayBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            systemTimeHourBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            systemTimeMinuteBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            systemTimeSecondBox.TextChanging += TextBoxUtils.GetNumericOnlyTextChangingHandler();
            _pageElements[2] = elements;
        }

        /// <summary>
        /// Stacks the main filter label and box from the page top, then the extra filters label and
        /// a multi-line box that stretches down to just above the Next button.
        /// </summary>
        private void InitializeMessageFilterTaskInformationPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            Label taskMainFilterLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.message_filter.main_filter.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Top, LayoutVariable.PageReference(LayoutProperty.Top) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .WithAutoHeight();

            taskMainFilterBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                Watermark = localizationProvider["scheduled_task_creating_wizard.message_filter.main_filter.watermark"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Top, taskMainFilterLabel.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .WithAutoHeight();

            Label taskExtraFilterLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.message_filter.extra_filters.label"]
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Top, taskMainFilterBox.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .WithAutoHeight();

            taskExtraFilterBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                Watermark = localizationProvider["scheduled_task_creating_wizard.message_filter.extra_filters.watermark"],
                MultiLine = true,
                Alignment = TextAlignment.TopLeft
            }.SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
            .SetLayoutVariable(LayoutProperty.Top, taskExtraFilterLabel.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
            .SetLayoutVariable(LayoutProperty.Bottom, nextPageButton.GetLayoutReference(LayoutProperty.Top) - 6);

            _pageElements[3] = new UIElement[]
            {
                taskMainFilterLabel, taskMainFilterBox, taskExtraFilterLabel, taskExtraFilterBox, previousPageButton, nextPageButton
            };
        }

        /// <summary>
        /// Puts the executor label and combo box in a row whose top is at Height / 2 and whose
        /// height follows the combo box; slot 1 stays null until a command-style executor is
        /// chosen.
        /// </summary>
        private void InitializeExecuteInformationPageElements()
        {
            ILocalizationProvider localizationProvider = _localizationProvider;
            Placeholder globalGroup = new Placeholder(this)
                .SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, Height / 2)
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6);
            Label taskExecutorLabel = new Label(this)
            {
                Text = localizationProvider["scheduled_task_creating_wizard.task_executor.label"]
            }.SetLayoutVariable(LayoutProperty.Left, globalGroup.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, globalGroup.GetLayoutReference(LayoutProperty.Top))
            .SetLayoutVariable(LayoutProperty.Bottom, globalGroup.GetLayoutReference(LayoutProperty.Bottom))
            .WithAutoWidth();

            taskExecutorBox = new ComboBox(this)
                .SetLayoutVariable(LayoutProperty.Left, taskExecutorLabel.GetLayoutReference(LayoutProperty.Right) + 6)
                .SetLayoutVariable(LayoutProperty.Right, globalGroup.GetLayoutReference(LayoutProperty.Right))
                .SetLayoutVariable(LayoutProperty.Bottom, globalGroup.GetLayoutReference(LayoutProperty.Bottom)).WithAutoHeight();

            globalGroup.SetLayoutVariable(LayoutProperty.Height, taskExecutorBox.GetLayoutReference(LayoutProperty.Height));
            globalGroup.AddChildren(new UIElement[] { taskExecutorLabel, taskExecutorBox });

            // Items follow TaskExecutorTypeIds order, which BuildTaskExecutor and the prefill rely
            // on.
            IList<string> items = taskExecutorBox.Items;
            string[] typeIds = TaskExecutorTypeIds;
            for (int i = 0, length = typeIds.Length; i < length; i++)
            {
                items.Add(localizationProvider["scheduled_task.executor." + typeIds[i]]);
            }

            taskExecutorBox.RequestDropdownListOpening += ComboBox_RequestDropdownListOpening;
            // Layout follows ItemClicked, so prefill calls the handler itself after setting
            // SelectedIndex.
            taskExecutorBox.ItemClicked += TaskExecutorBox_ItemClicked;

            _pageElements[4] = new UIElement[]
            {
                globalGroup, null, previousPageButton, nextPageButton
            };
        }

        /// <summary>
        /// Factory for the lazy command group. It must run after the last page array exists,
        /// because its top is anchored 6 px below that page's executor row; the bottom sits 6 px
        /// above the Next button.
        /// </summary>
        private Placeholder CreateCommandBoxGroup()
        {
            UIElement[] elements = _pageElements[4];
            Placeholder globalGroup = new Placeholder(this)
                .SetLayoutVariable(LayoutProperty.Left, LayoutVariable.PageReference(LayoutProperty.Left) + 6)
                .SetLayoutVariable(LayoutProperty.Top, elements[0].GetLayoutReference(LayoutProperty.Bottom) + 6)
                .SetLayoutVariable(LayoutProperty.Right, LayoutVariable.PageReference(LayoutProperty.Right) - 6)
                .SetLayoutVariable(LayoutProperty.Bottom, nextPageButton.GetLayoutReference(LayoutProperty.Top) - 6);
            // The label starts with no text; TaskExecutorBox_ItemClicked sets its text and the
            // box's watermark for the chosen executor.
            Label label = new Label(this)
                .SetLayoutVariable(LayoutProperty.Left, globalGroup.GetLayoutReference(LayoutProperty.Left))
                .SetLayoutVariable(LayoutProperty.Top, globalGroup.GetLayoutReference(LayoutProperty.Top))
                .SetLayoutVariable(LayoutProperty.Right, globalGroup.GetLayoutReference(LayoutProperty.Right))
                .WithAutoHeight();
            ConcreteUI.Controls.TextBox textBox = new ConcreteUI.Controls.TextBox(this, ime)
            {
                MultiLine = true
            }.SetLayoutVariable(LayoutProperty.Left, globalGroup.GetLayoutReference(LayoutProperty.Left))
            .SetLayoutVariable(LayoutProperty.Top, label.GetLayoutReference(LayoutProperty.Bottom) + 6)
            .SetLayoutVariable(LayoutProperty.Right, globalGroup.GetLayoutReference(LayoutProperty.Right))
            .SetLayoutVariable(LayoutProperty.Bottom, globalGroup.GetLayoutReference(LayoutProperty.Bottom));
            globalGroup.AddChildren(new UIElement[] { label, textBox });
            return globalGroup;
        }

        /// <summary>
        /// Values equal the indices into _pageElements, PageTitles and PageDescriptions. None and
        /// _Last bound the range checked before any page switch.
        /// </summary>
        private enum Page
        {
            None = -1,
            BasicInformation = 0,
            AfterStartedTaskInformation = 1,
            SystemTimeTaskInformation = 2,
            MessageFilterTaskInformation = 3,
            ExecuteInformation = 4,
            _Last = 5,
        }
    }
}
