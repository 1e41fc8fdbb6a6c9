/*
 * Cash runway alert levels, from safe through warning to critical.
 */
namespace AccountingSaaS.UI.Services;

public enum CashRunwayAlertLevel { Safe, Warning, Critical }
