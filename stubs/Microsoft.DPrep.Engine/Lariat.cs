// Stand-in for the data-prep engine's expression model: the nodes that the inferencing library
// builds, each able to evaluate itself against named values (a row, functions).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.DPrep.Lariat.DataModel
{
    public abstract class Expression
    {
        public abstract object Evaluate(Dictionary<string, object> scope);
    }

    public class InvokeExpression : Expression
    {
        private readonly Expression function;
        private readonly Expression[] arguments;

        public InvokeExpression(Expression function, Expression[] arguments)
        {
            this.function = function;
            this.arguments = arguments;
        }

        public override object Evaluate(Dictionary<string, object> scope)
        {
            return ((Func<object[], object>)function.Evaluate(scope))(arguments.Select(a => a.Evaluate(scope)).ToArray());
        }
    }

    public class IdentifierExpression : Expression
    {
        private readonly string name;

        public IdentifierExpression(string name)
        {
            this.name = name;
        }

        public override object Evaluate(Dictionary<string, object> scope)
        {
            return scope[name];
        }
    }

    public class RecordFieldExpression : Expression
    {
        private readonly Expression record;
        private readonly Expression field;

        public RecordFieldExpression(Expression record, Expression field)
        {
            this.record = record;
            this.field = field;
        }

        public override object Evaluate(Dictionary<string, object> scope)
        {
            return ((Dictionary<string, object>)record.Evaluate(scope))[(string)field.Evaluate(scope)];
        }
    }

    public class ValueExpression : Expression
    {
        private readonly Value value;

        public ValueExpression(Value value)
        {
            this.value = value;
        }

        public override object Evaluate(Dictionary<string, object> scope)
        {
            return value.Content;
        }
    }

    public class Value
    {
        public Value(string content)
        {
            Content = content;
        }

        public Value(long content)
        {
            Content = content;
        }

        public object Content { get; }
    }
}
