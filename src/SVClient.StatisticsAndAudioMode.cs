using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Linq;

using System.Net.Sockets;
using System.Net.Security;



using TeldeTix;
using TeldeTix.Activation;
using TeldeTix.Alive.Links.Enumeration;
using TeldeTix.Biofeedback;
using TeldeTix.Diagnostics;
using TeldeTix.Input;
using TeldeTix.Links;
using TeldeTix.Links.Enumeration;
using TeldeTix.Session;
using TeldeTix.SessionStatistics;

using UnityEngine;

#if UNITY_ANDROID && UNITY_2018_3 || UNITY_2018_3_OR_NEWER
using UnityEngine.Networking;
#endif

public partial class SVClient : MonoBehaviour, ITrainingCategoryManager,
	ISessionStatisticProvider,
    ILinkPropertyProvider<UtilLinkProperty>,
    IKeyboardMonitor,
    IProductActivationManager,
    IFeedbackActivationManager,
    IBreathPacer,
    IDeviceManager,
    IFeedbackClassRegistry,
    IDisplayControlSignalsReceiver,
    ILinkPropertyProvider<FeedbackLinkProperty>,
    ILinkPropertyProvider<GenericLinkProperty>,
    IMeasurementRegistry,
    IEnumerable<Measurement>,
    IEnumerable,
	IServerDisplayManager,
    ISessionManager
{
    void ParseSessionStatistics(XmlElement rootElement)
    {
        XmlAttribute attSessionCount = rootElement.Attributes["SessionCount"];
        if (attSessionCount == null)
        {
            Debug.LogError("SessionCount attribute is missing");
            return;
        }

        if (string.IsNullOrEmpty(attSessionCount.Value))
        {
            Debug.LogError("SessionCount attribute value is empty");
            return;
        }
        
        int sessionCount = 0;
        if (!int.TryParse(attSessionCount.Value, out sessionCount))
        {
            Debug.LogError("SessionCount attribute value is not valid (" + attSessionCount.Value + ")");
            return;
        }

        FeedbackClass fbclass = null;
        XmlAttribute attFeedbackClass = rootElement.Attributes[RenviTor.ATT_FEEDBACK.ToString()];
        if (attFeedbackClass != null)
        {
            fbclass = FindFeedbackClass(attFeedbackClass.Value);
            if (fbclass == null)
            {
                Debug.LogError("Invalid session feedback class '" + attFeedbackClass.Value + "'");
                return;
            }
        }

        FeedbackClass statisticFeedbackClass = null;
        XmlAttribute attStatisticFeedbackClass = rootElement.Attributes["StatisticFeedback"];
        if (attStatisticFeedbackClass != null)
        {
            statisticFeedbackClass = FindFeedbackClass(attStatisticFeedbackClass.Value);
            if (statisticFeedbackClass == null)
            {
                Debug.LogError("Invalid statistic feedback class '" + attStatisticFeedbackClass.Value + "'");
                return;
            }
        }

        ITrainingCategory category = null;
        XmlAttribute attCategory = rootElement.Attributes[RenviTor.ATT_SESSION_CATEGORY.ToString()];
        if (attCategory != null)
        {
            category = FindCategory(attCategory.Value);
            if (category == null)
            {
                Debug.LogError("Invalid category '" + attCategory.Value + "'");
                return;
            }
        }

        ITrainingCategoryItem item = null;
        XmlAttribute attCategoryItem = rootElement.Attributes[RenviTor.ATT_SESSION_SUBCATEGORY.ToString()];
        if (attCategoryItem != null)
        {
            if (category == null)
            {
                Debug.LogError("No training category");
                return;
            }

            item = category.FindItem(attCategoryItem.Value);
            if (item == null)
            {
                Debug.LogError("Invalid category item '" + attCategoryItem.Value + "'");
                return;
            }
        }

        string sessionType = null;
        XmlAttribute attSessionType = rootElement.Attributes[RenviTor.ATT_SESSION_TYPE.ToString()];
        if (attSessionType != null)
        {
            sessionType = attSessionType.Value;
            if (string.IsNullOrEmpty(sessionType))
            {
                Debug.LogError("Session type is empty");
                return;
            }
        }

        string sessionSubType = null;
        XmlAttribute attSessionSubType = rootElement.Attributes[RenviTor.ATT_SESSION_SUBTYPE.ToString()];
        if (attSessionSubType != null)
        {
            if (sessionType == null)
            {
                Debug.LogError("Session type is missing");
                return;
            }

            sessionSubType = attSessionSubType.Value;
        }

        XmlNode complexCategoryList = null;
        if (rootElement.HasChildNodes)
        {
            foreach (XmlNode node in rootElement.ChildNodes)
            {
                if (node.Name.Length == 1 && node.Name[0] == RenviTor.TYPE_LIST)
                {
                    XmlAttribute attType = node.Attributes[RenviTor.ATT_TYPE.ToString()];
                    if (attType != null && !string.IsNullOrEmpty(attType.Value) &&
                        attType.Value == RenviTor.VAL_CATEGORY_ITEM.ToString() &&
                        node.HasChildNodes)
                    {
                        complexCategoryList = node;
                        break;
                    }
                }
            }
        }

        XmlNode categoryList = null;
        if (rootElement.HasChildNodes)
        {
            foreach (XmlNode node in rootElement.ChildNodes)
            {
                if (node.Name.Length == 1 && node.Name[0] == RenviTor.TYPE_LIST)
                {
                    XmlAttribute attType = node.Attributes[RenviTor.ATT_TYPE.ToString()];
                    if (attType != null && !string.IsNullOrEmpty(attType.Value) &&
                        attType.Value == RenviTor.VAL_CATEGORY.ToString() &&
                        node.HasChildNodes
                        )
                    {
                        categoryList = node;
                        break;
                    }
                }
            }
        }

        if (complexCategoryList != null || categoryList != null)
        {
            if (category != null)
            {
                Debug.LogError("Invalid session statistics response (contains both complex category and simple category type attributes)");
                return;
            }
        }
        
        List<ITrainingCategoryItem> categoryItems = null;
        if (complexCategoryList != null)
        {
            categoryItems = new List<ITrainingCategoryItem>();
            foreach (XmlNode node in complexCategoryList.ChildNodes)
            {
                attCategory = node.Attributes[RenviTor.ATT_SESSION_CATEGORY.ToString()];
                if (attCategory == null)
                {
                    Debug.LogError("Category attribute is missing");
                    return;
                }
                if (string.IsNullOrEmpty(attCategory.Value))
                {
                    Debug.LogError("Category attribute value is empty");
                    return;
                }

                ITrainingCategory cat = FindCategory(attCategory.Value);
                if (cat == null)
                {
                    Debug.LogError("Invalid category '" + attCategory.Value + "'");
                    return;
                }

                attCategoryItem = node.Attributes[RenviTor.ATT_SESSION_SUBCATEGORY.ToString()];
                if (attCategoryItem == null)
                {
                    Debug.LogError("Category item attribute is missing");
                    return;
                }
                if (string.IsNullOrEmpty(attCategoryItem.Value))
                {
                    Debug.LogError("Category item attribute value is empty");
                    return;
                }

                ITrainingCategoryItem ci = cat.FindItem(attCategoryItem.Value);
                if (ci == null)
                {
                    Debug.LogError("Invalid category item '" + attCategoryItem.Value + "'");
                    return;
                }

                categoryItems.Add(ci);
            }

            if (categoryItems.Count == 0)
                categoryItems = null;
        }

        List<ITrainingCategory> categories = null;
        if (categoryList != null)
        {
            categories = new List<ITrainingCategory>();
            foreach (XmlNode node in categoryList.ChildNodes)
            {
                attCategory = node.Attributes[RenviTor.ATT_SESSION_CATEGORY.ToString()];
                if (attCategory == null)
                {
                    Debug.LogError("Category attribute is missing");
                    return;
                }
                if (string.IsNullOrEmpty(attCategory.Value))
                {
                    Debug.LogError("Category attribute value is empty");
                    return;
                }

                ITrainingCategory cat = FindCategory(attCategory.Value);
                if (cat == null)
                {
                    Debug.LogError("Invalid category '" + attCategory.Value + "'");
                    return;
                }

                categories.Add(cat);
            }

            if (categories.Count == 0)
                categories = null;
        }

        if (category != null || categoryItems != null || categories != null)
        {
            if (sessionType != null)
            {
                Debug.LogError("Invalid session statistics response (contains both category and session type attributes)");
                return;
            }

        }

        XmlAttribute attIncludeNullFeedbackSessions = rootElement.Attributes["IncludeNullFeedbackSessions"];
        bool includeSessionsWithNullFeedback = false;
        if (attIncludeNullFeedbackSessions != null)
        {
            includeSessionsWithNullFeedback = 
                string.Equals(attIncludeNullFeedbackSessions.Value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        TrainingCategoryFilteringParameters tcfp;
        if (item == null)
            tcfp = new TrainingCategoryFilteringParameters
            {
                SessionFeedback = fbclass != null ? fbclass.Name : null,
                StatisticFeedback = statisticFeedbackClass != null ? statisticFeedbackClass.Name : null,
                TrainingCategoryFilter = new TrainingCategoryFilter(category)
            };
        else tcfp = new TrainingCategoryFilteringParameters
        {
            SessionFeedback = fbclass != null ? fbclass.Name : null,
            StatisticFeedback = statisticFeedbackClass != null ? statisticFeedbackClass.Name : null,
            TrainingCategoryFilter = new TrainingCategoryFilter(item)
        };

        SessionTypeFilteringParameters stfp;
        if (sessionSubType == null)
            stfp = new SessionTypeFilteringParameters
            {
                SessionFeedback = fbclass != null ? fbclass.Name : null,
                StatisticFeedback = statisticFeedbackClass != null ? statisticFeedbackClass.Name : null,
                SessionTypeFilter = new SessionTypeFilter(sessionType)
            };
        else stfp = new SessionTypeFilteringParameters
        {
            SessionFeedback = fbclass != null ? fbclass.Name : null,
            StatisticFeedback = statisticFeedbackClass != null ? statisticFeedbackClass.Name : null,
            SessionTypeFilter = new SessionTypeFilter(sessionType, sessionSubType)
        };

        stfp.IncludeSessionsWithNullFeedback = includeSessionsWithNullFeedback;
        tcfp.IncludeSessionsWithNullFeedback = includeSessionsWithNullFeedback;

        TrainingCategoryComplexFilteringParameters tccfp = new TrainingCategoryComplexFilteringParameters
        {
            SessionFeedback = fbclass != null ? fbclass.Name : null,
            StatisticFeedback = statisticFeedbackClass != null ? statisticFeedbackClass.Name : null,
            TrainingCategories = categories,
            TrainingCategoryItems = categoryItems
        };
        tccfp.IncludeSessionsWithNullFeedback = includeSessionsWithNullFeedback;

        Dictionary<StatisticParameter, RequestResult<StatisticData>> sdfc = null;
        Dictionary<StatisticParameter, RequestResult<StatisticData>> sdft = null;
        Dictionary<StatisticParameter, RequestResult<StatisticData>> sdcc = null;
        bool general = tcfp.TrainingCategoryFilter.IsEmpty && stfp.SessionTypeFilter.IsEmpty &&
                       tccfp.TrainingCategoryItems == null && tccfp.TrainingCategories == null;

		if ((!tcfp.TrainingCategoryFilter.IsEmpty || general) && !sessionStatisticsByCategory.TryGetValue(tcfp, out sdfc))
        {
            sdfc = new Dictionary<StatisticParameter, RequestResult<StatisticData>>();
            sessionStatisticsByCategory.Add(tcfp, sdfc);
        }

        if ((!stfp.SessionTypeFilter.IsEmpty || general) && !sessionStatisticsBySessionType.TryGetValue(stfp, out sdft))
        {
            sdft = new Dictionary<StatisticParameter, RequestResult<StatisticData>>();
            sessionStatisticsBySessionType.Add(stfp, sdft);
        }

        if ((tccfp.TrainingCategoryItems != null || tccfp.TrainingCategories != null || general) && !sessionStatisticsByCategoryComplex.TryGetValue(tccfp, out sdcc))
        {
            sdcc = new Dictionary<StatisticParameter, RequestResult<StatisticData>>();
            sessionStatisticsByCategoryComplex.Add(tccfp, sdcc);
        }

        if (sessionCount == 0)
        {
            if (sdfc != null)
            {
                StatisticParameter[] keys = sdfc.Keys.ToArray();
                for (int i = 0; i < keys.Length; i++)
                    sdfc[keys[i]] = new StatisticData(0, 0);
            }

            if (sdft != null)
            {
                StatisticParameter[] keys = sdft.Keys.ToArray();
                for (int i = 0; i < keys.Length; i++)
                    sdft[keys[i]] = new StatisticData(0, 0);
            }

            if (sdcc != null)
            {
                StatisticParameter[] keys = sdcc.Keys.ToArray();
                for (int i = 0; i < keys.Length; i++)
                    sdcc[keys[i]] = new StatisticData(0, 0);
            }

            return;
        }

        if (!rootElement.HasChildNodes)
        {
            Debug.LogError("No child nodes");
            return;
        }

        foreach (XmlNode node in rootElement.ChildNodes)
        {
            if (node.Name.Length != 1 || node.Name[0] != RenviTor.TYPE_LIST)
            {
                if (!(node.Name.Length == 1 && node.Name[0] == RenviTor.TYPE_DATA))
                {
                    Debug.LogError("Invalid tag '" + node.Name + "', '" + RenviTor.TYPE_DATA + "' expected");
                    continue;
                }

                XmlAttribute attType = node.Attributes[RenviTor.ATT_TYPE.ToString()];
                if (attType == null)
                {
                    Debug.LogError("'" + RenviTor.ATT_TYPE + "' attribute is missing");
                    continue;
                }

                StatisticType type;
                try
                {
                    type = (StatisticType)Enum.Parse(typeof(StatisticType), attType.Value);
                }
                catch (ArgumentException e)
                {
                    Debug.LogError(e.Message);
                    continue;
                }

                XmlAttribute attCmd = node.Attributes[RenviTor.ATT_CMD.ToString()];
                if (attCmd == null)
                {
                    Debug.LogError("'" + RenviTor.ATT_CMD + "' attribute is missing");
                    continue;
                }

                StatisticMethod method;
                try
                {
                    method = (StatisticMethod)Enum.Parse(typeof(StatisticMethod), attCmd.Value);
                }
                catch (ArgumentException e)
                {
                    Debug.LogError(e.Message);
                    continue;
                }

                StatisticOrderModifier orderModifier = StatisticOrderModifier.None;
                XmlAttribute attReq = node.Attributes[RenviTor.ATT_REQ.ToString()];
                if (attReq != null)
                {
                    try
                    {
                        orderModifier = (StatisticOrderModifier)Enum.Parse(typeof(StatisticOrderModifier), attReq.Value);
                    }
                    catch (ArgumentException e)
                    {
                        Debug.LogError(e.Message);
                        continue;
                    }
                }

                int limit = int.MaxValue;
                XmlAttribute attTime = node.Attributes[RenviTor.ATT_TIME.ToString()];

                if ((attTime == null && orderModifier != StatisticOrderModifier.None) || (attTime != null && orderModifier == StatisticOrderModifier.None))
                {
                    Debug.LogError("Order modifier other than None may be used only with in conjunction with limit");
                    continue;
                }

                if (attTime != null && !int.TryParse(attTime.Value, out limit))
                {
                    Debug.LogError("Invalid limit attribute value (" + attTime.Value + ")");
                    continue;
                }

                XmlAttribute attValue = node.Attributes[RenviTor.ATT_VALUE.ToString()];
                if (attValue == null)
                {
                    Debug.LogError("'" + RenviTor.ATT_VALUE + "' attribute is missing");
                    continue;
                }

                if (string.IsNullOrEmpty(attValue.Value))
                {
                    Debug.LogError("'" + RenviTor.ATT_VALUE + "' attribute value is empty");
                    continue;
                }

                float value = 0;
                if (!float.TryParse(attValue.Value, out value))
                {
                    Debug.LogError("Invalid statistic value (" + attValue.Value + ")");
                    continue;
                }
                
                if(type == StatisticType.SCLAverage || type == StatisticType.SCLChange)
                    value *= SkinConductanceValueMultiplier;

				if (sdfc != null)
                    sdfc[new StatisticParameter(type, method, orderModifier, limit)] = new StatisticData(value, sessionCount);
                if (sdft != null)
                    sdft[new StatisticParameter(type, method, orderModifier, limit)] = new StatisticData(value, sessionCount);
                if (sdcc != null)
                    sdcc[new StatisticParameter(type, method, orderModifier, limit)] = new StatisticData(value, sessionCount);
            }
        }
    }

    static void AppendStatisticParametersXML(StringBuilder sb, StatisticParameter[] statisticParameters)
    {
        for (int i = 0; i < statisticParameters.Length; i++)
        {
            sb.AppendFormat("<{0} {1}='{2}' {3}='{4}' ", RenviTor.TYPE_DATA, RenviTor.ATT_TYPE, statisticParameters[i].Type.ToString(), RenviTor.ATT_CMD, statisticParameters[i].Method.ToString());
            if (statisticParameters[i].OrderModifier != StatisticOrderModifier.None)
                sb.AppendFormat("{0}='{1}' {2}='{3}' ", RenviTor.ATT_REQ, statisticParameters[i].OrderModifier.ToString(), RenviTor.ATT_TIME, statisticParameters[i].Limit.ToString());
            sb.Append('/');
            sb.Append('>');
        }
    }

    static void AppendTrainingCategoryComplexFilterXML(StringBuilder sb, IEnumerable<ITrainingCategoryItem> trainingCategoryItems)
    {
        if (trainingCategoryItems == null)
            return;

        sb.AppendFormat("<{0} {1}='{2}'>", RenviTor.TYPE_LIST, RenviTor.ATT_TYPE, RenviTor.VAL_CATEGORY_ITEM );
        foreach (var trainingCategoryItem in trainingCategoryItems)
            sb.AppendFormat("<{0} {1}='{2}' {3}='{4}' {5}='{6}' />", RenviTor.TYPE_DATA, RenviTor.ATT_TYPE, RenviTor.VAL_CATEGORY_ITEM, RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape(trainingCategoryItem.Category.Name), RenviTor.ATT_SESSION_SUBCATEGORY, SecurityElement.Escape(trainingCategoryItem.Name));

        sb.Append('<');
        sb.Append('/');
        sb.Append(RenviTor.TYPE_LIST);
        sb.Append('>');
    }

    static void AppendTrainingCategoryComplexFilterXML(StringBuilder sb, IEnumerable<ITrainingCategory> trainingCategories)
    {
        if (trainingCategories == null)
            return;

        sb.AppendFormat("<{0} {1}='{2}'>", RenviTor.TYPE_LIST, RenviTor.ATT_TYPE, RenviTor.VAL_CATEGORY );
        foreach (var trainingCategory in trainingCategories)
            sb.AppendFormat("<{0} {1}='{2}' {3}='{4}' />", RenviTor.TYPE_DATA, RenviTor.ATT_TYPE, RenviTor.VAL_CATEGORY, RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape(trainingCategory.Name));

        sb.Append('<');
        sb.Append('/');
        sb.Append(RenviTor.TYPE_LIST);
        sb.Append('>');
    }

    public void RequestSummaries(TeldeTix.SessionReview.FilteringParameters filteringParameters, string requestId = null)
    {
        if (filteringParameters.SessionFeedback != null && !HasFeedbackClass(filteringParameters.SessionFeedback))
        {
            Debug.LogError("Invalid session feedback object");
            return;
        }

        if (filteringParameters.StatisticFeedback != null && !HasFeedbackClass(filteringParameters.StatisticFeedback))
        {
            Debug.LogError("Invalid statistic feedback object");
            return;
        }

        if (!filteringParameters.TrainingCategoryFilter.IsEmpty && !CategoryExists(filteringParameters.TrainingCategoryFilter.TrainingCategory))
        {
            Debug.LogError("Invalid category object");
            return;
        }

        if (filteringParameters.TrainingCategoryFilter.IsFull)
        {
            if (filteringParameters.TrainingCategoryFilter.TrainingCategory == null)
            {
                Debug.LogError("Missing training category");
                return;
            }

            if (!filteringParameters.TrainingCategoryFilter.TrainingCategory.ItemExists(filteringParameters.TrainingCategoryFilter.TrainingCategoryItem))
            {
                Debug.LogError("Invalid category item object");
                return;
            }
        }

        if (filteringParameters.SessionStartIndex < 0)
        {
            Debug.LogError("Invalid session start index (" + filteringParameters.SessionStartIndex + ")");
            return;
        }

        if (filteringParameters.SessionCount < 0)
        {
            Debug.LogError("Invalid session count (" + filteringParameters.SessionCount + ")");
            return;
        }

        StringBuilder sb = new StringBuilder();
        sb.AppendFormat("<{0} {1}='GetSessionReviewData' ", RenviTor.TYPE_REQ, RenviTor.ATT_REQ);
        if (filteringParameters.SessionFeedback != null)
            sb.AppendFormat("{0}='{1}' ", RenviTor.ATT_FEEDBACK, SecurityElement.Escape(filteringParameters.SessionFeedback.ToString()));
        if(filteringParameters.StatisticFeedback != null)
            sb.AppendFormat("StatisticFeedback='{0}' ", SecurityElement.Escape(filteringParameters.StatisticFeedback.ToString()));
        if (filteringParameters.TrainingCategoryFilter.TrainingCategory != null)
            sb.AppendFormat("{0}='{1}' ", RenviTor.ATT_SESSION_CATEGORY, SecurityElement.Escape(filteringParameters.TrainingCategoryFilter.TrainingCategory.Name));
        if (filteringParameters.TrainingCategoryFilter.TrainingCategoryItem != null)
            sb.AppendFormat("{0}='{1}' ", RenviTor.ATT_SESSION_SUBCATEGORY, SecurityElement.Escape(filteringParameters.TrainingCategoryFilter.TrainingCategoryItem.Name));
        sb.AppendFormat("{0}='{1}' ", RenviTor.ATT_VALUE, filteringParameters.SessionStartIndex);
        if (filteringParameters.SessionCount < int.MaxValue)
            sb.AppendFormat("{0}='{1}' ", RenviTor.ATT_VALUE_2, filteringParameters.SessionCount);
        sb.Append("IncludeNullFeedbackSessions='");
        sb.Append(filteringParameters.IncludeSessionsWithNullFeedback ? "yes" : "no");
        sb.Append('\'');
        sb.Append(' ');

        if (!String.IsNullOrEmpty(requestId))
        {
            sb.Append("RequestId='");
            sb.Append(SecurityElement.Escape(requestId));
            sb.Append('\'');
            sb.Append(' ');
        }

        sb.Append('/');
        sb.Append('>');
        Send(sb.ToString(), false);
    }

	/// <summary>
	/// Gets or sets the database directory.
	/// </summary>
	/// <value>The database directory.</value>
	public string DatabaseDirectory
	{
		get
		{
			return mDatabaseDirectory;
		}
		set
		{
		}
	}

    // ------------------------ ISessionManager ------------------------
    static SessionAudioMode? InternalSessionAudioModePreference
    {
        get
        {
            string value = PlayerPrefs.GetString("SessionAudioMode", string.Empty);
            if (string.IsNullOrEmpty(value))
            	return null;

            try
            {
                return (SessionAudioMode)Enum.Parse(typeof(SessionAudioMode), value);
            }
            catch (Exception e)
            {
                Debug.LogError(e.Message);
            }

            return null;
        }
        set
        {
            if (!value.HasValue)
                PlayerPrefs.DeleteKey("SessionAudioMode");
            else PlayerPrefs.SetString("SessionAudioMode", value.Value.ToString());
            PlayerPrefs.Save();
        }
    }

    public SessionAudioMode SessionAudioModePreference
    {
        get
        {
            if (sessionAudioModePreference != null)
                return sessionAudioModePreference.Value;

            SessionAudioMode? spref = InternalSessionAudioModePreference;

            if (spref == null)
                return SessionAudioMode.NeverRecordAudio;

            sessionAudioModePreference = spref;
            return sessionAudioModePreference.Value;
        }
        set
        {
            if (sessionAudioModePreference != null && value == sessionAudioModePreference.Value)
                return;

            sessionAudioModePreference = value;

            InternalSessionAudioModePreference = value;
        }
    }

    void SendSessionAudioMode(SessionAudioMode sessionAudioMode)
    {
        string xml = string.Format("<{0} {1}='Session' {2}='SetAudioMode' {3}='{4}' />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, sessionAudioMode.ToString());
        Send(xml, true);
    }

    public SessionAudioMode CurrentSessionAudioMode
    {
        get
        {
            if (currentSessionAudioMode != null)
                return currentSessionAudioMode.Value;

            if (serverSideSessionAudioMode != null)
                return serverSideSessionAudioMode.Value;

            return SessionAudioMode.NeverRecordAudio;
        }
        set
        {
            if (currentSessionAudioMode != null && value == currentSessionAudioMode.Value)
                return;

            currentSessionAudioMode = value;

            serverSideSessionAudioMode = null;
            SendSessionAudioMode(currentSessionAudioMode.Value);
        }
    }

    public void SendIgnoreFirstXSecondsOfSession(float value)
    {
        string xml = string.Format("<{0} {1}='Session' {2}='SetNumFirstSecondsOfSessionToIgnore' {3}={4} />", RenviTor.TYPE_CMD, RenviTor.ATT_TYPE, RenviTor.ATT_CMD, RenviTor.ATT_VALUE, value);
        Send(xml, true);
    }

    void UpdateSessionAudioMode()
    {
        if (IsPioneerVersion)
        {
            if (serverSideSessionAudioMode == null)
            {
                if (currentSessionAudioMode == null)
                    SendSessionAudioMode(SessionAudioModePreference);
                else SendSessionAudioMode(currentSessionAudioMode.Value);
                return;
            }

            if (currentSessionAudioMode != null && serverSideSessionAudioMode.Value != currentSessionAudioMode.Value)
            {
                serverSideSessionAudioMode = null;
                SendSessionAudioMode(currentSessionAudioMode.Value);
            }
        }
        else
        {
            if (serverSideSessionAudioMode == null || serverSideSessionAudioMode.Value != SessionAudioMode.NeverRecordAudio)
            {
                serverSideSessionAudioMode = null;
                SendSessionAudioMode(SessionAudioMode.NeverRecordAudio);
            }
        }
    }
    // -----------------------------------------------------------------
}
