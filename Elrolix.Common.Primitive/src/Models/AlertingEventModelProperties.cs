/*
 * String constants used as property keys on alerting events, grouped into general context, error
 * details and event measurements. Every value starts with Elrolix_, but the rest does not always
 * match the member name. For example, EventFirstContentfulPaint maps to Elrolix_Event_FCP, and
 * ErrorGroupId maps to Elrolix_Error_GroupId. Code that reads or writes these events should
 * therefore use the constants rather than retyping keys.
 */
namespace Elrolix.Common.Primitive.Models;

/// <summary>
/// Property key names for alerting events. Every key carries the Elrolix_ prefix.
/// </summary>
public class AlertingEventModelProperties
{
  public const string CorrelationId = "Elrolix_CorrelationId";

  /// <summary>
  /// The context keys put an underscore between words, unlike CorrelationId above, which has none.
  /// </summary>
  public const string ApplicationName = "Elrolix_Application_Name";
  public const string Country = "Elrolix_Country";
  public const string Version = "Elrolix_Version";
  public const string Tags = "Elrolix_Tags";

  /// <summary>
  /// All error keys share the Elrolix_Error_ segment.
  /// </summary>
  public const string ErrorGroupId = "Elrolix_Error_GroupId";
  public const string ErrorId = "Elrolix_Error_Id";
  public const string ErrorMessage = "Elrolix_Error_Message";
  public const string ErrorOccurrence = "Elrolix_Error_Occurrence";
  public const string ErrorHasValidStackTrace = "Elrolix_Error_HasValidStackTrace"; // Calculated value
  public const string ErrorRate = "Elrolix_Error_Rate";
  public const string ErrorTrend = "Elrolix_Error_Trend"; // Calculated value
  public const string ErrorIsFirstInstance = "Elrolix_Error_IsFirstInstance"; // Calculated value
  public const string ErrorIsRecurringInstance = "Elrolix_Error_IsRecurringInstance"; // Calculated value
  public const string ErrorNotificationEventType = "Elrolix_Error_NotificationEventType"; // Calculated value

  // Events
  public const string EventLoadTime = "Elrolix_Event_LoadTime";
  /// <summary>
  /// These measurement keys end in short upper-case forms rather than the member name's words.
  /// </summary>
  public const string EventFirstContentfulPaint = "Elrolix_Event_FCP";
  public const string EventFirstInputDelay = "Elrolix_Event_FID";
  public const string EventCumulativeLayoutShift = "Elrolix_Event_CLS";
  public const string EventLargestContentfulPaint = "Elrolix_Event_LCP";
  public const string EventInteractionNextPaint = "Elrolix_Event_INP";

  public const string EventURI = "Elrolix_Event_URI"; // Aka VirtualPath

  public const string EventPlatform = "Elrolix_Event_Platform"; // Aka BrowserOS
}
