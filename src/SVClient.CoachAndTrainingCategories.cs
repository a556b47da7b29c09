/*
 * Builds single-element XML commands and requests, sends them through Send, and parses XML replies
 * into training categories, prompt options, audio file lists and property results. Most string
 * values go through EscapeAttributeValue before being placed in single-quoted attributes. Request
 * methods usually clear a per-request flag before sending, and the matching Is...Returned or
 * Is...Received poll reports true only once, then clears the flag. Training-category parsing
 * merges server lists into trainingCategoryList, reusing existing item objects by name and marking
 * vanished ones removed, then raises the added and changed events. Property requests are tracked
 * in propertyDictionary as a pair of an outstanding-request count and a RequestResult, and
 * ParseProperty decrements the count as replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using UnityEngine;
using System.Xml;
using TeldeTix;
using TeldeTix.Project;

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager
{
    #region Public methods

    public void SVSendTestResults(TestData.Questionnaire test)
    {
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10}' ",
            RenviTor.TYPE_TEST, RenviTor.ATT_USERNAME, EscapeAttributeValue(test.userName), RenviTor.ATT_TESTNAME, EscapeAttributeValue(test.testName), RenviTor.ATT_TIME, EscapeAttributeValue(test.finishTime),
            RenviTor.ATT_AGE, EscapeAttributeValue(test.userAge), RenviTor.ATT_SEX, EscapeAttributeValue(test.userSex));
        // Only this exact, case-sensitive test name adds the twelve answers and the two scores;
        // any other test sends just the five common attributes. For this test, test.data must have
        // at least 12 entries, or indexing throws.
        if (test.testName == "Stress and Performance: Self-Assessment")
        {
            for (int i = 0; i < 12; i++)
            {
                // Answer indices are shifted by one, so data[0] is sent as Q1 and data[11] as Q12.
                cmd += string.Format("Q{0}='{1}' ", i + 1, EscapeAttributeValue(test.data[i]));
            }
            cmd += string.Format("Cognitive='{0}' Somatic='{1}'", EscapeAttributeValue(test.COG), EscapeAttributeValue(test.SOM));
        }
        cmd += " />";
        Send(cmd, true);
    }

    public void SVRequestTestList(string user, string testName)
    {
        // Clearing the flag before sending keeps a flag left over from an earlier reply from being
        // taken as the answer to this request.
        SetTestListReturned(false);
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_TESTLIST, RenviTor.ATT_USERNAME, EscapeAttributeValue(user), RenviTor.ATT_TESTNAME, EscapeAttributeValue(testName));
        Send(cmd, true);
    }

    private void SetTestListReturned(bool returned)
    {
        testListReturned = returned;
    }

    private static string EscapeAttributeValue(object value)
    {
        // A null value becomes an empty attribute. Otherwise SecurityElement.Escape replaces <, >,
        // &, " and ' with XML entities, so O'Neil becomes O&apos;Neil and the single-quoted
        // attribute stays intact.
        return value == null ? string.Empty : SecurityElement.Escape(value.ToString());
    }

    public bool IsTestListReturned()
    {
        // Read-once poll: a true flag is reset before returning, so a second call returns false
        // until the flag is set again.
        if (testListReturned)
        {
            SetTestListReturned(false);
            return true;
        }
        return false;
    }

    public void SVRequestTest(string user, string testName, string sTime, bool results)
    {
        SetTestReturned(false);
        string cmd;
        if (results)
        {
            cmd = string.Format("<{0} {1}='{2}' ",
                RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_TEST_RESULTS);
        }
        else
        {
            cmd = string.Format("<{0} {1}='{2}' ",
                RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_TEST_TOTALS);
        }
        cmd += string.Format("{0}='{1}' {2}='{3}' {4}='{5}' />",
            RenviTor.ATT_USERNAME, EscapeAttributeValue(user), RenviTor.ATT_TESTNAME, EscapeAttributeValue(testName), RenviTor.ATT_TIME, EscapeAttributeValue(sTime));
        Send(cmd, true);
    }

    private void SetTestReturned(bool returned)
    {
        testReturned = returned;
    }

    public bool IsTestReturned()
    {
        if (testReturned)
        {
            SetTestReturned(false);
            return true;
        }
        return false;
    }

    // Send to the server coach page index for servernavigation
    public void SVSendCoachPageIndex(int index)
    {
        // The index is an int, so it is written directly without escaping.
        string cmd = string.Format("<{0} {1}='{2}' />",
            RenviTor.TYPE_COACH_PAGE, RenviTor.ATT_VALUE, index);
        Send(cmd, true);
    }

    // Send request for coach page index from server for server navigation
    public void SVRequestCoachPageIndex()
    {
        string cmd = string.Format("<{0} {1}='{2}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_COACH_PAGE);
        Send(cmd, true);
        // Unlike the other requests, this flag is reset after Send rather than before it.
        // IsCoachPageReturned then reports it once.
        coachPageReturned = false;
    }

    // Send to the server coach that coaching is complete
    public void SVSendCoachCompleted()
    {
        string cmd = string.Format("<{0} />",
            RenviTor.TYPE_COACH_END);
        Send(cmd, true);
    }

    // Determine if Coach has been advised of session coaching completion
    public void SVRequestCoachCompleted()
    {
        SetCoachEndReturned(false);
        string cmd = string.Format("<{0} {1}='{2}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_COACH_END);
        Send(cmd, true);
    }

    // Generic method for client to send a command to server
    public void SVSetDisplayProperty(string display, string displayProperty, string val)
    {
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' />",
            RenviTor.TYPE_CMD, RenviTor.ATT_CMD, "SetProperty", RenviTor.ATT_DISPLAY, EscapeAttributeValue(display), RenviTor.ATT_TYPE, EscapeAttributeValue(displayProperty), RenviTor.ATT_VALUE, EscapeAttributeValue(val));
        Send(cmd, true);
    }

    public void SVSetUseTotalBreathTime(bool set)
    {
        // The bool is sent as 1 or 0. The attribute order differs from other commands, but XML
        // attribute order carries no meaning.
        string cmd = string.Format("<{0} {1}='BreathPacer' {2}='SetUseTotalBreathTimeForPercentBreathTimes' {3}='{4}' />",
            RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, set ? 1 : 0);
        Send(cmd, true);
    }

    public void SVSetBreathHoldInPercent(float val)
    {
        // The float is formatted by string.Format with the current culture, so 12.5 is written as
        // 12.5 or 12,5 depending on the culture.
        string cmd = string.Format("<{0} {1}='BreathPacer' {2}='SetHoldInPercent' {3}='{4}' />",
            RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, val);
        Send(cmd, true);
    }

    public void SVSetBreathHoldOutPercent(float val)
    {
        string cmd = string.Format("<{0} {1}='BreathPacer' {2}='SetHoldOutPercent' {3}='{4}' />",
            RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, val);
        Send(cmd, true);
    }

    public void SVGetBreathTime()
    {
        // The request name is a literal. No user value or display id accompanies it.
        string cmd = string.Format("<{0} {1}='GetSecondsPerBreath' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ);
        Send(cmd, true);
    }

    public void SVSetBreathPercent(float val)
    {
        string cmd = string.Format("<{0} {1}='BreathPacer' {2}='SetBreathPercent' {3}='{4}' />",
            RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, val);
        Send(cmd, true);
    }

    // Request from the server the coach page process request index
    public void SVRequestNextSection()
    {
        string cmd = string.Format("<{0} {1}='{2}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_COACH_SECTION);
        Send(cmd, true);
    }

    // Request breath sessions session models
    public void SVRequestBreathSessionsInfo(string timeList)
    {
        // timeList is passed through as one escaped attribute value. Its semicolon separators are
        // not touched by escaping.
        string cmd = string.Format("<{0} {1}='{2}' {3}='{4}' />",
            RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.VAL_PACED_BREATHING_SERIES, RenviTor.ATT_SEMICOLON_SEPARATED_VALUELIST, EscapeAttributeValue(timeList));
        Send(cmd, true);
    }

    // Send to the server the coaching section
    public void SVSendCoachStatus(string coachSection)
    {
        string cmd = String.Format("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_STATUS, RenviTor.ATT_STATUS, RenviTor.VAL_COACH_SECTION, RenviTor.ATT_VALUE, EscapeAttributeValue(coachSection));
        Send(cmd, true);
    }

    public void SVSendSuggestionResponse(int answer)
    {
        // Converts the int with ToString and shares the string overload, so both forms produce the
        // same command.
        SVSendSuggestionResponse(answer.ToString());
    }

    public void SVSendSuggestionResponse(string answer)
    {
        // Same command shape as SVSendUserChoice. The display id comes from Config.Current and is
        // inserted without escaping; only the answer is escaped.
        string cmd = String.Format("<{0} {1}='SuggestionTextResponse' {2}='{3}' {4}='{5}'/>", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY, Config.Current.DisplayId, RenviTor.ATT_VALUE, EscapeAttributeValue(answer));
        Send(cmd, true);
    }

    public void SVAwardBonus(string stage, uint points)
    {
        // points is unsigned, so the sent value is never negative.
        string cmd = String.Format("<{0} {1}='AwardBonus' {2}='{3}' {4}='{5}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_STAGE, EscapeAttributeValue(stage), RenviTor.ATT_POINTS, points.ToString());
        Send(cmd, true);
    }

    private void SetCoachEndReturned(bool _ret)
    {
        coachEndReturned = _ret;
    }

    public bool IsCoachEndReturned()
    {
        // The flag is cleared on the true path. On the false path the flag is already false, so
        // the method returns false as well.
        if (coachEndReturned)
        {
            SetCoachEndReturned(false);
            return true;
        }
        return coachEndReturned;
    }

    public bool IsCoachPageReturned()
    {
        if (coachPageReturned)
        {
            coachPageReturned = false;
            return true;
        }
        return false;
    }

    public bool IsCurrentUserReturned()
    {
        if (currentUserReturned)
        {
            currentUserReturned = false;
            return true;
        }
        return false;
    }

    public bool IsUserDataReceived()
    {
        if (userDataRecvd)
        {
            SetUserDataReceived(false);
            return true;
        }
        return false;
    }

    private void SetSuggestionReceived(bool _suggestionIsReceived)
    {
        suggestionIsReceived = _suggestionIsReceived;
    }

    public bool IsSuggestionReceived()
    {
        if (suggestionIsReceived)
        {
            SetSuggestionReceived(false);
            return true;
        }
        return false;
    }

    private void SetUserProgressNotificationReceived(bool _userProgressNotificationReceived)
    {
        userProgressNotificationReceived = _userProgressNotificationReceived;
    }

    public bool IsUserProgressNotificationReceived()
    {
        if (userProgressNotificationReceived)
        {
            SetUserProgressNotificationReceived(false);
            return true;
        }
        return false;
    }

    public string GetUserProgressNotificationText()
    {
        return userProgressNotificationText;
    }

    public string GetSuggestionText()
    {
        return suggestionText;
    }

    public float GetSuggestionTime()
    {
        return suggestionTime;
    }

    public SuggestionType GetSuggestionType()
    {
        return suggestionType;
    }

    public string GetEncouragementText()
    {
        return encouragementText;
    }

    /// <summary>
    /// The run mode is held locally; SetRunMode replaces it, and SVRequestRunMode asks the server
    /// for its value.
    /// </summary>
    public RunMode GetRunMode()
    {
        return runMode;
    }

    public void SetRunMode(RunMode _runMode)
    {
        runMode = _runMode;
    }

    public void SVRequestRunMode()
    {
        // The request asks the server to get and clear the RunMode property for this display.
        string cmd = string.Format("<{0} {1}='GetAndClearProperty' {2}='{3}' {4}='RunMode'/>", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.ATT_DISPLAY, Config.Current.DisplayId, RenviTor.ATT_VALUE);
        Send(cmd, true);
    }

    /// <summary>
    /// SNaSHEr sends client updates on SNaSHEr's last graphing screen for resume (provided  by batch server request)
    /// </summary>
    /// <param name="screen">name of last graphing screen</param>
    public void SVSendLastGraphingScreen(string screen)
    {
        string cmd = string.Format("<{0} {1}='{2}' />", RenviTor.TYPE_GRAPHING_SCREEN, RenviTor.ATT_VALUE, EscapeAttributeValue(screen));
        Send(cmd, true);
    }

    /// <summary>
    /// Command sent to server on opening (or closing) the help window
    /// </summary>
    public void SVOpenHelp()
    {
        string cmd = string.Format("<{0} {1}='OpenHelp' {2}='{3}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY, Config.Current.DisplayId);
        Send(cmd, true);
    }

    /// <summary>
    /// Command sent to server on opening a file
    /// </summary>
    public void SVOpenFile(string relativeFolder, string fileName)
    {
        string cmd = string.Format("<{0} {1}='OpenFile' {2}='{3}' {4}='{5}'/>", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, EscapeAttributeValue(relativeFolder), RenviTor.ATT_VALUE_2, EscapeAttributeValue(fileName));
        Send(cmd, true);
    }

    /// <summary>
    /// Command to open a well known URL
    /// </summary>
    public void SVOpenUrl(string url)
    {
        string cmd = string.Format("<{0} {1}='OpenUrl' {2}='{3}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, EscapeAttributeValue(url));
        Send(cmd, true);
    }

    #endregion

    #region Training categories

    /// <summary>
    /// Raised from ParseTrainingCategories only when at least one new category was parsed in a
    /// message. Handlers receive a read-only dictionary keyed by category name.
    /// </summary>
    public event Action<TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory>> OnTrainingCategoriesAdded;

    /// <summary>
    /// Raised with every already-known category that appeared in the message, even when none of its
    /// items differ.
    /// </summary>
    public event Action<TeldeTix.Collections.IReadOnlyDictionary<string, ITrainingCategory>> OnTrainingCategoriesChanged;

    private void ParseTrainingCategories(XmlElement rootElement)
    {
        // Both dictionaries are local to one message. They let ParseTrainingCategory reject a
        // category name repeated within the same message.
        var addedCategories = new Dictionary<string, ITrainingCategory>();
        var changedCategories = new Dictionary<string, ITrainingCategory>();

        var typeAttr = rootElement.Attributes[RenviTor.ATT_TYPE.ToString()];
        if (typeAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_TYPE.ToString() + "' attribute is missing");
            return;
        }

        // A root of type VAL_CATEGORY is a container whose children are separate category
        // elements. A root of type VAL_CATEGORY_ITEM is itself a single category. A bad child is
        // logged and skipped without stopping its siblings.
        if (typeAttr.Value == RenviTor.VAL_CATEGORY.ToString())
        {
            foreach (XmlNode node in rootElement.ChildNodes)
            {
                ParseTrainingCategory(node, addedCategories, changedCategories);
            }
        }
        else if (typeAttr.Value == RenviTor.VAL_CATEGORY_ITEM.ToString())
        {
            ParseTrainingCategory(rootElement, addedCategories, changedCategories);
        }
        else
        {
            Debug.LogError("Invalid attribute value '" + typeAttr.Value + "', '" + RenviTor.VAL_CATEGORY.ToString() + "' or '" + RenviTor.VAL_CATEGORY_ITEM.ToString() + "' expected");
            return;
        }

        if (OnTrainingCategoriesAdded != null && addedCategories.Count > 0)
        {
            OnTrainingCategoriesAdded(new TeldeTix.Collections.ReadOnlyDictionaryView<string, ITrainingCategory>(addedCategories));
        }

        if (OnTrainingCategoriesChanged != null && changedCategories.Count > 0)
        {
            OnTrainingCategoriesChanged(new TeldeTix.Collections.ReadOnlyDictionaryView<string, ITrainingCategory>(changedCategories));
        }
    }

    /// <summary>
    /// Checks the tag, the type, a non-empty category name and non-empty text, in that order, and
    /// returns after logging the first failure. It then either builds a new category or merges into
    /// the matching existing one.
    /// </summary>
    private void ParseTrainingCategory(XmlNode element, Dictionary<string, ITrainingCategory> addedCategories, Dictionary<string, ITrainingCategory> changedCategories)
    {
        // The tag must be exactly the one character RenviTor.TYPE_LIST. A longer name fails the check
        // even when its first character matches.
        if (element.Name.Length != 1 || element.Name[0] != RenviTor.TYPE_LIST)
        {
            Debug.LogError("Invalid tag '" + element.Name + "', '" + RenviTor.TYPE_LIST.ToString() + "' expected");
            return;
        }


        // test attributes
        var customItemsAllowedAttr = element.Attributes["CustomItemsAllowed"];

        // Only a case-insensitive "yes" enables custom items. A missing attribute or any other
        // value leaves it false.
        bool customItemsAllowed = customItemsAllowedAttr != null && string.Equals(customItemsAllowedAttr.Value, "yes", StringComparison.OrdinalIgnoreCase);

        // test children
        if (!element.HasChildNodes && !customItemsAllowed)
        {
            Debug.LogError("No child nodes");
            return;
        }

        // test node type
        var typeAttr = element.Attributes[RenviTor.ATT_TYPE.ToString()];
        if (typeAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_TYPE.ToString() + "' attribute is missing");
            return;
        }

        if (typeAttr.Value != RenviTor.VAL_CATEGORY_ITEM.ToString())
        {
            Debug.LogError("Invalid attribute value '" + typeAttr.Value + "', '" + RenviTor.VAL_CATEGORY_ITEM.ToString() + "' expected");
            return;
        }

        // parse attributes
        var categoryAttr = element.Attributes[RenviTor.ATT_SESSION_CATEGORY.ToString()];
        if (categoryAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_CATEGORY.ToString() + "' attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(categoryAttr.Value))
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_CATEGORY.ToString() + "' attribute value is empty");
            return;
        }

        // A category name seen earlier in this message is rejected, whether it was first recorded
        // as added or as changed.
        if (addedCategories.ContainsKey(categoryAttr.Value) || changedCategories.ContainsKey(categoryAttr.Value))
        {
            Debug.LogError("'" + categoryAttr.Value + "' already parsed");
            return;
        }

        var textAttrib = element.Attributes[RenviTor.ATT_TEXT.ToString()];
        if (textAttrib == null)
        {
            Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(textAttrib.Value))
        {
            Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' attribute value is empty");
            return;
        }

        // create category
        // find existing category
        var result = trainingCategoryList.Where(c => c.Name == categoryAttr.Value).SingleOrDefault();
        // The lookup uses SingleOrDefault, which throws if two categories share a name. This
        // method adds a category only when no match exists, so it does not create such duplicates
        // itself.
        if (result == null)
        {
            // For a new category, the first child that fails to parse, or repeats an item name,
            // discards the whole category. Nothing is then added to the list or the event payload.
            result = new TrainingCategory
            {
                Name = categoryAttr.Value,
                UserFriendlyName = textAttrib.Value,
                CustomItemsAllowed = customItemsAllowed
            };
            foreach (XmlNode childNode in element.ChildNodes)
            {
                var item = ParseTrainingCategorieItem(childNode, result);
                if (item == null)
                {
                    result = null;
                    break;
                }

                if (!result.TryAddItem(item))
                {
                    Debug.LogError("'" + item.Name + "' item already parsed");
                    result = null;
                    break;
                }
            };

            if (result != null)
            {
                trainingCategoryList.Add(result);
                addedCategories.Add(result.Name, result);
            }
        }
        else
        {
            // apply changes to existing item
            var oldItems = result.PopAllItems();
            // For a known category, all items are popped and rebuilt in the server's order. An
            // item whose name matches an old one keeps the old object. Example: old A,B,C and
            // server B,D give B (reused), D (new), then A and C re-added with IsRemoved set.
            foreach (XmlNode childNode in element.ChildNodes)
            {
                var item = ParseTrainingCategorieItem(childNode, result);

                // A child that fails to parse is skipped here, unlike the new-category branch,
                // which stops at the null.
                if (item == null)
                {
                    // A child that fails to parse is only logged inside the item parser. The
                    // remaining children still merge.
                    continue;
                }

                // The separator is the category's shared SeparatorItem object, so Equals matches
                // it and it is re-added as is.
                if (item.Equals(result.SeparatorItem))
                {
                    result.TryAddItem(result.SeparatorItem);
                    continue;
                }

                for (int k = 0; k < oldItems.Count; ++k)
                {
                    if (oldItems[k].Name == item.Name)
                    {
                        // A changed item only produces a warning. The old object is kept, and only
                        // IsNew and RequiredProductFeature are copied over from the parsed item.
                        if (!oldItems[k].Equals(item))
                        {
                            Debug.LogWarning("Item '" + item.Name + "' was changed on server");
                        }

                        var isNew = item.IsNew;
                        var requiredProductFeature = item.RequiredProductFeature;
                        item = oldItems[k];
                        item.IsNew = isNew;
                        item.RequiredProductFeature = requiredProductFeature;
                        oldItems.RemoveAt(k);
                        item.IsRemoved = false;
                        break;
                    }
                }


                // A second item with the same name in one message fails TryAddItem. It is logged
                // and dropped, and later items still merge.
                if (!result.TryAddItem(item))
                {
                    Debug.LogError("'" + item.Name + "' item already parsed");
                    continue;
                }
            }

            // Old items the server did not list stay in the category, re-added after the listed
            // ones with IsRemoved set. The old separator is skipped, and entries that are not
            // TrainingCategoryItem are dropped.
            foreach (var removedItem in oldItems)
            {
                if (removedItem.Equals(result.SeparatorItem))
                {
                    continue;
                }

                var item = removedItem as TrainingCategoryItem;
                if (item != null)
                {
                    item.IsRemoved = true;
                    result.TryAddItem(item);
                }
            }

            if (result != null)
            {
                changedCategories.Add(result.Name, result);
            }

        }
    }

    /// <summary>
    /// Returns null after logging on any malformed child, which stops a new category and is skipped
    /// during a merge. An item of type VAL_CATEGORY_ITEM is active, and one of type
    /// VAL_INACTIVE_CATEGORY_ITEM is inactive.
    /// </summary>
    private TrainingCategoryItem ParseTrainingCategorieItem(XmlNode node, TrainingCategory trainingCategory)
    {
        // test node type
        if (node.Name.Length != 1 || node.Name[0] != RenviTor.TYPE_DATA)
        {
            Debug.LogError("Invalid tag '" + node.Name + "', '" + RenviTor.TYPE_DATA.ToString() + "' expected");
            return null;
        }

        var typeAttr = node.Attributes[RenviTor.ATT_TYPE.ToString()];
        if (typeAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_TYPE.ToString() + "' attribute is missing");
            return null;
        }

        bool isActive;
        if (typeAttr.Value == RenviTor.VAL_CATEGORY_ITEM.ToString())
        {
            isActive = true;
        }
        else if (typeAttr.Value == RenviTor.VAL_INACTIVE_CATEGORY_ITEM.ToString())
        {
            isActive = false;
        }
        else
        {
            Debug.LogError("Invalid attribute value '" + typeAttr.Value + "', either '" + RenviTor.VAL_CATEGORY_ITEM.ToString() + "' or '" + RenviTor.VAL_INACTIVE_CATEGORY_ITEM.ToString() + "' expected");
            return null;
        }

        // A child with only its type attribute is a separator. It must be of the active type, and
        // it yields the category's shared SeparatorItem instead of a new item.
        if (node.Attributes.Count == 1)
        {
            if (!isActive)
            {
                Debug.LogError("Invalid attribute value '" + typeAttr.Value + "', '" + RenviTor.VAL_CATEGORY_ITEM.ToString() + "' expected");
                return null;
            }
            return trainingCategory.SeparatorItem;
        }

        // parse attributes
        var subcategoryAttr = node.Attributes[RenviTor.ATT_SESSION_SUBCATEGORY.ToString()];
        if (subcategoryAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_SUBCATEGORY.ToString() + "' attribute is missing");
            return null;
        }

        if (string.IsNullOrEmpty(subcategoryAttr.Value))
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_SUBCATEGORY.ToString() + "' attribute value is empty");
            return null;
        }

        var textAttr = node.Attributes[RenviTor.ATT_TEXT.ToString()];
        if (textAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' attribute is missing");
            return null;
        }

        if (string.IsNullOrEmpty(textAttr.Value))
        {
            Debug.LogError("'" + RenviTor.ATT_TEXT.ToString() + "' attribute value is empty");
            return null;
        }

        // The display attribute is optional; when it is missing, DisplayName becomes an empty
        // string.
        var displayNameAttr = node.Attributes[RenviTor.ATT_DISPLAY.ToString()];

        var sessionTypeAttr = node.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()];
        if (sessionTypeAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_TYPE.ToString() + "' attribute is missing");
            return null;
        }

        if (string.IsNullOrEmpty(sessionTypeAttr.Value))
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_TYPE.ToString() + "' attribute value is empty");
            return null;
        }

        // The subtype attribute must be present but, unlike the other required attributes, may be
        // empty.
        var sessionSubtypeAttr = node.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()];
        if (sessionSubtypeAttr == null)
        {
            Debug.LogError("'" + RenviTor.ATT_SESSION_SUBTYPE.ToString() + "' attribute is missing");
            return null;
        }

        // Three-state flag: a missing or empty attribute gives null, a case-insensitive "yes"
        // gives true, and any other value gives false.
        bool? isNew = null;
        var isNewAttr = node.Attributes["New"];
        if (isNewAttr != null && !string.IsNullOrEmpty(isNewAttr.Value))
        {
            isNew = string.Equals(isNewAttr.Value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        string requiredProductFeature = null;
        var requiredProductFeatureAttr = node.Attributes["RequiredProductFeature"];
        if (requiredProductFeatureAttr != null && !string.IsNullOrEmpty(requiredProductFeatureAttr.Value))
        {
            requiredProductFeature = requiredProductFeatureAttr.Value;
        }

        return new TrainingCategoryItem
        {
            Name = subcategoryAttr.Value,
            UserFriendlyName = textAttr.Value,
            Category = trainingCategory,
            IsActive = isActive,
            DisplayName = displayNameAttr != null ? displayNameAttr.Value : string.Empty,
            SessionType = sessionTypeAttr.Value,
            SessionSubtype = sessionSubtypeAttr.Value,
            IsRemoved = false,
            IsNew = isNew,
            RequiredProductFeature = requiredProductFeature
        };
    }
    #endregion

    /// <summary>
    /// Parse user prompt request received from the server and save prompt and string options for later retrieval if
    /// user prompt request is received.
    /// The string currently is limited to emotion suggestions for the EmotionSammy product.
    /// </summary>
    /// <param name="rootElement">XmlElement of root node</param>
    private void ParseUserPrompt(XmlElement rootElement)
    {
        // Options are cleared before the text is checked. A reply without usable text therefore
        // leaves no options and raises no flag.
        userPromptOptions.Clear();
        XmlNodeList itemChildren = rootElement.ChildNodes;

        if (rootElement.HasAttribute(RenviTor.ATT_TEXT.ToString()))
        {
            promptText = rootElement.GetAttribute(RenviTor.ATT_TEXT.ToString());

            // promptText is stored even when empty, but only non-empty text parses options and
            // sets the received flag.
            if (promptText != string.Empty)
            {
                foreach (XmlNode selectionNode in itemChildren)
                {
                    if ((selectionNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null) && (selectionNode.Attributes[RenviTor.ATT_VALUE.ToString()] != null))
                    {
                        string val = selectionNode.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
                        string text = selectionNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;
                        // An option needs both a non-empty value and non-empty text. The value
                        // string becomes the key that SVSendUserChoice later sends back.
                        if (val != string.Empty && text != string.Empty)
                        {
                            userPromptOptions.Add(new KeyValuePair<object, string>(val, text));
                        }
                    }
                }

                SetUserPromptRequestReceived(true);
            }
        }
    }

    /// <summary>
    /// Pass user prompt options to caller.
    /// </summary>
    /// <returns>List of possible user prompt answers.</returns>
    public IEnumerable<KeyValuePair<object, string>> GetUserPromptOptions()
    {
        // Returns the field itself, so its contents change when the next prompt is parsed.
        return userPromptOptions;
    }

    /// <summary>
    /// Pass user prompt text to caller.
    /// </summary>
    /// <returns>User prompt text string.</returns>
    public string GetUserPromptText()
    {
        return promptText;
    }

    /// <summary>
    /// Set indication that user prompt was received in response from Monitor.
    /// Set from working thread. Reset from main thread from IsUserPromptRequestReceived().
    /// </summary>
    /// <param name="_userPromptRequestReceived">Value for fValue.</param>
    private void SetUserPromptRequestReceived(bool _userPromptRequestReceived)
    {
        lock (this)
        {
            userPromptRequestReceived = _userPromptRequestReceived;
        }
    }

    /// <summary>
    /// Check if user prompt request was received from the server.
    /// After checking, the value of fValue will be set to false to allow only one instance to be recognized.
    /// </summary>
    /// <returns>fValue - true if user prompt was received, false if it was not received.</returns>
    public bool IsUserPromptRequestReceived()
    {
        if (userPromptRequestReceived)
        {
            SetUserPromptRequestReceived(false);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Send the suggestion response (user chosen option) to the server.
    /// </summary>
    /// <param name="choice">User selection (key from key/value pairs from ParseUserPrompt()).</param>
    public void SVSendUserChoice(object choice)
    {
        // choice must be non-null, because ToString is called on it before EscapeAttributeValue's
        // null check.
        string cmd = string.Format("<{0} {1}='SuggestionTextResponse' {2}='{3}' {4}='{5}'/>", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY, Config.Current.DisplayId, RenviTor.ATT_VALUE, EscapeAttributeValue(choice.ToString()));
        Send(cmd, true);
    }

    #region Emotion Product specific. Moves to SVProject.

    /// <summary>
    /// Set the Emo suggestion option 
    /// </summary>
    /// <param name="emoOption">Emo option (0, 1 = detailed or simplified, respectively).</param>
    public void SVSetEmoOption(int emoOption)
    {
        // The int is written as is; the doc comment lists 0 and 1 as the meanings.
        string cmd = string.Format("<{0} {1}='SetOption' {2}='Emo' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_VALUE, emoOption);
        Send(cmd, true);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Retrieve (from server) and set client property.
    /// </summary>
    /// <param name="property">Property to retrieve, will return ContentHub AudioFileList option set.</param>
    public void SVGetPropertyFromServer(string property)
    {
        // An empty name sends nothing. Each call adds one to the outstanding count. A new pending
        // result is created only when none exists or the current one is no longer pending, so two
        // calls before any reply give count 2 and share one pending result.
        if (property != string.Empty)
        {
            Util.Pair<int, RequestResult<string>> list;
            RequestResult<string> pendingRequestResult = default(RequestResult<string>);
            if (propertyDictionary.TryGetValue(property, out list))
            {
                if (list.Second.IsPending == false)
                {
                    pendingRequestResult = RequestResult<string>.CreatePending();
                    list.Second = pendingRequestResult;
                }
            }
            else
            {
                pendingRequestResult = RequestResult<string>.CreatePending();
                list.Second = pendingRequestResult;
            }
            list.First = list.First + 1;
            // The pair is read out, changed and written back here; the dictionary entry changes
            // only through this store.
            propertyDictionary[property] = list;
            string cmd = string.Format("<{0} {1}='GetProperty' {2}='{3}' {4}='{5}' />", RenviTor.TYPE_REQ, RenviTor.ATT_REQ, RenviTor.ATT_DISPLAY, Config.Current.DisplayId, RenviTor.ATT_VALUE, EscapeAttributeValue(property));
            Send(cmd, true);
        }
    }
    /// <summary>
    /// Get the request result corresponding to the property.
    /// </summary>
    /// <param name="property">Property.</param>
    /// <returns>RequestResult of property.</returns>
    public RequestResult<string> SVGetProperty(string property)
    {
        Util.Pair<int, RequestResult<string>> pair;
        propertyDictionary.TryGetValue(property, out pair);
        // For an unknown property, TryGetValue leaves the pair at its default, and the default
        // Second is returned.
        return pair.Second;
    }

    /// <summary>
    /// Save a min/sec/id audio/mp3 file info in the audioFileList
    /// </summary>
    /// <returns>Audio file info list</returns>
    public List<AudioFileInfo> GetAudioFileList()
    {
        return audioFileList;
    }

    /// <summary>
    /// Save min/sec/id elements in the audio/mp3 file list info list
    /// </summary>
    /// <param name="rootElement">XmlElement of root node</param>
    private void ParseAudioFileList(XmlElement rootElement)
    {
        // The list is cleared first, so each reply replaces the earlier list.
        audioFileList.Clear();

        XmlNodeList itemChildren = rootElement.ChildNodes;
        int index = 0;
        foreach (XmlNode fileNode in itemChildren)
        {
            if (fileNode.Attributes[RenviTor.ATT_TEXT.ToString()] != null)
            {
                string text = fileNode.Attributes[RenviTor.ATT_TEXT.ToString()].Value;

                if (text != string.Empty)
                {
                    // The fallback id is the child's position, counted over all children,
                    // including skipped ones. Example: children A (no value), one without text,
                    // and C with value x give (0, A) and (x, C).
                    object val = index;
                    if (fileNode.Attributes[RenviTor.ATT_VALUE.ToString()] != null)
                    {
                        string svalue = fileNode.Attributes[RenviTor.ATT_VALUE.ToString()].Value;
                        if (svalue != string.Empty)
                            val = svalue;
                    }
                    audioFileList.Add(new AudioFileInfo(val, text));
                }
            }
            ++index;
        }
    }

    /// <summary>
    /// Only AudioFileList and CompletedVideos are handled. Any other name, or a reply without a
    /// text attribute, is ignored.
    /// </summary>
    private void ParseProperty(XmlElement rootElement)
    {
        if (rootElement.HasAttribute(RenviTor.ATT_TEXT.ToString()))
        {
            string text = rootElement.GetAttribute(RenviTor.ATT_TEXT.ToString());

            if (text == "AudioFileList")
            {
                ParseAudioFileList(rootElement);
                // Set test result only if all requests to all properties have been fulfilled.
                Util.Pair<int, RequestResult<string>> pair;
                // For an untracked name, the pair stays at its default count of 0 and is stored
                // below with that count.
                if (propertyDictionary.TryGetValue(text, out pair))
                {
                    pair.First = pair.First - 1;
                }
                // A count below zero means more replies than requests. It is logged, and the count
                // is left unstored.
                if (pair.First < 0)
                {
                    Debug.LogError("INVALID PROPERTY RESPONSE COUNT");
                    return;
                }
                propertyDictionary[text] = pair;
                // Only the reply that brings the count to zero replaces the pending result, using
                // RequestResult's conversion from a string.
                if (pair.First == 0)
                {
                    pair.Second = audioFileList.ToString();
                    propertyDictionary[text] = pair;
                }
                return;
            }
            else if (text == "CompletedVideos")
            {
                ParseCompletedVideosList(rootElement);
                // Completed videos have no request count. The flag alone records that their list
                // has arrived.
                completedVideosAreRequested = true;
            }

        }
    }
    /// <summary>
    /// Set property correspondingly on server.
    /// </summary>
    /// <param name="property">Property.</param>
    /// <param name="value">Value.</param>
    public void SVSetServerProperty(string property, string value)
    {
        if (property != string.Empty)
        {
            // Setting a property replaces any tracking entry with count 1 and a fresh pending
            // result, so outstanding get requests for it are no longer counted.
            propertyDictionary[property] = new Util.Pair<int, RequestResult<string>>(1, RequestResult<string>.CreatePending());
            string cmd = string.Format("<{0} {1}='SetProperty' {2}='{3}' {4}='{5}' {6}='{7}' />", RenviTor.TYPE_CMD, RenviTor.ATT_CMD, RenviTor.ATT_DISPLAY, Config.Current.DisplayId, RenviTor.ATT_TYPE, EscapeAttributeValue(property), RenviTor.ATT_VALUE, EscapeAttributeValue(value));
            Send(cmd, true);
        }
    }

    /// <summary>
    /// Request from the server for audio files available for playback on SNaSHEr mp3/video page.
    /// </summary>
    public void SVRequestAudioFileListFromServer()
    {
        // Uses the same AudioFileList key that ParseProperty matches, so the reply updates this
        // request's count and result.
        SVGetPropertyFromServer("AudioFileList");
    }

    /// <summary>
    /// Accumulate "audio files available for playback" from server.
    /// </summary>
    /// <returns>RequestResult<string>.</returns>
    public RequestResult<string> SVGetAudioFileList()
    {
        return SVGetProperty("AudioFileList");
    }
    #endregion
}
