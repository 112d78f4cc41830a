/*
 * Contract for an object that carries a ParameterConfig, can be marked active and applies it.
 */
using InForum.Document.Template;
using InForum.Document.Template.ExternalDataSpace;


namespace ReportingPlusHost
{
    internal interface IParameterApply
    {
        bool    ApplyParameter();
        ParameterConfig     Parameter { get; }
        bool    IsActive { get; set; }
    }
}
