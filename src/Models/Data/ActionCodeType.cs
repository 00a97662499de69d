/*
 * Defines four single-letter action codes; their meanings are not stated here.
 */
namespace DicomEditor.Models.Data;

public enum ActionCodeType
{
    X, U, Z, D
}
