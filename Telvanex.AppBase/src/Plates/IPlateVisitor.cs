/*
 * Visitor over plate elements, with one Visit overload per element type.
 */
namespace Telvanex.Base.Plates
{
	public interface IPlateVisitor
	{
		bool IsCancelled { get; }

		void Visit(UserPlate element);
		void Visit(ZLayer element);
		void Visit(Pattern element);
		void Visit(Shape element);
		void Visit(Point element);
	}
}
