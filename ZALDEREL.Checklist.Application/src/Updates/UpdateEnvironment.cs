/*
 * Environments an update can target.
 */
using System.Text.Json.Serialization;
namespace ZALDEREL.Checklist.Application.Updates;
public enum UpdateEnvironment { Local, Staging, Production }
