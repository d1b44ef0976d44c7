/*
 * Mutable session holding access and refresh tokens together with user, employee and company
 * identity and display fields. Every string defaults to empty rather than null.
 */
namespace FlowIn.Models;

public class UserSession
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public string UserId { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string CompanyId { get; set; } = "";
    public string UserName { get; set; } = "";
    public string UserEmail { get; set; } = "";
    public string EmployeeFullName { get; set; } = "";
    public string EmployeePositionLabel { get; set; } = "";
    public string EmployeeTeamName { get; set; } = "";
}
