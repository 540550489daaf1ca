/*
 * Drives BasePlan on an 8 by 4 by 8 grid of unit cells, together with BasePlanStore, through
 * placing, turning, moving, removing and wiring four registered pieces. It then saves and loads
 * those plans and checks the result each step reports when it refuses. Every plan comes from
 * NewPlan, optionally with the small Ledger below, so all four tests share the same registry and
 * grid size. The totals asserted here, such as 6 for a wall of cost 3 plus three other pieces,
 * only add up if a piece given no cost counts 1.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zalratix.BuildMode;
using Zalratix.Traps;

namespace Zalratix.Tests
{
    public sealed class BasePlanTests : SceneTest
    {
        /// <summary>
        /// Unturned, the wall spans two cells along x. That is why IndexAt on (1, 0, 0) finds it in
        /// the first test, and why a wall at x 7 overflows the 8-wide grid in the second.
        /// </summary>
        private readonly ComponentRegistry _registry = Make.Registry(
            Make.Piece("wall", cost: 3, footprint: new Vector3Int(2, 1, 1)),
            Make.Piece("plate", kind: LogicNodeKind.Source, outputs: 1),
            Make.Piece("and", kind: LogicNodeKind.And, inputs: 2, outputs: 1),
            Make.Piece("spikes", kind: LogicNodeKind.Sink, inputs: 1));

        /// <summary>
        /// Without a ledger nothing limits cost: the first test places 6 worth with none.
        /// </summary>
        private BasePlan NewPlan(IBuildResourceLedger ledger = null) =>
            new BasePlan(new PlacementGrid(1f, new Vector3Int(8, 4, 8)), _registry, ledger);

        [Fact]
        public void APlacedAndWiredBaseIsSavedAndLoadedBackWithItsWires()
        {
            BasePlan plan = NewPlan();
            Assert.Equal(PlacementResult.Placed, plan.Place("wall", new Vector3Int(0, 0, 0), 0));
            Assert.Equal(PlacementResult.Placed, plan.Place("plate", new Vector3Int(3, 0, 0), 0));
            Assert.Equal(PlacementResult.Placed, plan.Place("and", new Vector3Int(4, 0, 0), 0));
            Assert.Equal(PlacementResult.Placed, plan.Place("spikes", new Vector3Int(5, 0, 0), 1));
            // The plate's output 0 feeds the and gate's second input, port 1, which is what the
            // first link is checked against after loading.
            Assert.Equal(LinkResult.Linked, plan.AddLink(plan.IdAt(1), 0, plan.IdAt(2), 1));
            Assert.Equal(LinkResult.Linked, plan.AddLink(plan.IdAt(2), 0, plan.IdAt(3), 0));

            string name = BasePlanStore.NameForAuthor("p1");
            Assert.NotNull(BasePlanStore.Save(name, plan));
            BasePlan loaded = NewPlan();
            Assert.True(BasePlanStore.LoadInto(name, loaded));

            // The collections are compared element by element, so each loaded piece must equal the
            // saved one at the same position in order.
            Assert.Equal(plan.Components, loaded.Components);
            Assert.Equal(6, loaded.TotalBuildCost);
            Assert.Equal(2, loaded.LinkCount);
            PlanLink first = loaded.Links[0];
            Assert.Equal(("plate", 0, "and", 1), (loaded.DefinitionOfId(first.FromId).Id, first.FromPort,
                loaded.DefinitionOfId(first.ToId).Id, first.ToPort));
            Assert.Equal(0, loaded.IndexAt(new Vector3Int(1, 0, 0)));   // the wall's second cell

            // Loaded into a plan that has already issued ids, the pieces get the same ids.
            Assert.True(BasePlanStore.LoadInto(name, plan));
            Assert.Equal(Enumerable.Range(0, 4).Select(loaded.IdAt), Enumerable.Range(0, 4).Select(plan.IdAt));
        }

        [Fact]
        public void PlacementRefusesCellsOffTheGridTakenCellsAndWhatTheLedgerCannotPay()
        {
            BasePlan plan = NewPlan(new Ledger(4));
            Assert.Equal(PlacementResult.OutsidePlot, plan.Place("wall", new Vector3Int(7, 0, 0), 0));
            // Turned once, the wall runs along z instead, over (7, 0, 0) and (7, 0, 1), and the
            // next line finds that second cell occupied.
            Assert.Equal(PlacementResult.Placed, plan.Place("wall", new Vector3Int(7, 0, 0), 1));   // turned, it fits
            Assert.Equal(PlacementResult.Occupied, plan.Place("plate", new Vector3Int(7, 0, 1), 0));
            Assert.Equal(PlacementResult.UnknownComponent, plan.Place("tower", new Vector3Int(0, 0, 0), 0));
            Assert.Equal(PlacementResult.Placed, plan.Place("plate", new Vector3Int(0, 0, 0), 0));
            // The wall's 3 and the first plate's 1 already make the ledger's 4, so a second plate,
            // bringing the total to 5, is refused.
            Assert.Equal(PlacementResult.NotEnoughResource, plan.Place("plate", new Vector3Int(1, 0, 0), 0));

            // Removing index 0 takes out the wall and shifts the plate down to index 0, freeing
            // both wall cells, as the next three lines show.
            Assert.True(plan.RemoveAt(0));
            Assert.Equal(1, plan.TotalBuildCost);
            Assert.Equal(-1, plan.IndexAt(new Vector3Int(7, 0, 1)));
            Assert.Equal(0, plan.IndexAt(new Vector3Int(0, 0, 0)));
            // MoveTo keeps the piece's index and frees the cell it left.
            Assert.Equal(PlacementResult.Placed, plan.MoveTo(0, new Vector3Int(7, 0, 1), 0));
            Assert.Equal(-1, plan.IndexAt(new Vector3Int(0, 0, 0)));
        }

        [Fact]
        public void WiringRefusesBadLinksAndARemovedPieceTakesItsWiresWithIt()
        {
            BasePlan plan = NewPlan();
            plan.Place("plate", new Vector3Int(0, 0, 0), 0);
            plan.Place("and", new Vector3Int(1, 0, 0), 0);
            plan.Place("spikes", new Vector3Int(2, 0, 0), 0);
            plan.Place("plate", new Vector3Int(3, 0, 0), 0);
            int plate = plan.IdAt(0), and = plan.IdAt(1), spikes = plan.IdAt(2), plate2 = plan.IdAt(3);

            Assert.Equal(LinkResult.SelfLink, plan.AddLink(and, 0, and, 0));
            Assert.Equal(LinkResult.NoSuchPort, plan.AddLink(plate, 0, and, 2));
            Assert.Equal(LinkResult.NoSuchPort, plan.AddLink(spikes, 0, and, 0));   // spikes have no output
            Assert.Equal(LinkResult.Linked, plan.AddLink(plate, 0, and, 0));
            // Repeating a link that already exists is reported as Linked. PortTaken only comes
            // when a different source reaches an input that is already wired.
            Assert.Equal(LinkResult.Linked, plan.AddLink(plate, 0, and, 0));
            Assert.Equal(LinkResult.PortTaken, plan.AddLink(plate2, 0, and, 0));
            Assert.Equal(LinkResult.Linked, plan.AddLink(plate2, 0, and, 1));
            Assert.Equal(LinkResult.Linked, plan.AddLink(and, 0, spikes, 0));
            // Both inputs of the gate are wired, so no port is free.
            Assert.Equal(-1, plan.FirstFreeInputPort(and));

            // Removing the first plate also removes its link and frees input 0. That leaves plate2
            // to the gate's port 1 and the gate to the spikes.
            Assert.True(plan.RemoveId(plate));
            Assert.Equal(2, plan.LinkCount);
            Assert.Equal(0, plan.FirstFreeInputPort(and));
            // Saved links name pieces by list index, not id, and the indices are taken after the
            // removal: the gate is now 0, the spikes 1 and plate2 2. So plate2 to the gate's port
            // 1 reads (2, 0, 0, 1), and the links keep the order they were added in.
            var saved = BasePlanStore.ToSavedLinks(plan);
            Assert.Equal(new[] { (2, 0, 0, 1), (0, 0, 1, 0) },
                saved.Select(l => (l.FromIndex, l.FromPort, l.ToIndex, l.ToPort)).ToArray());
        }

        [Fact]
        public void LoadingDropsPiecesThatNoLongerFitAndThenDropsTheWiringRatherThanMisplaceIt()
        {
            BasePlan plan = NewPlan();
            plan.Place("plate", new Vector3Int(0, 0, 0), 0);
            plan.Place("spikes", new Vector3Int(1, 0, 0), 0);
            plan.AddLink(plan.IdAt(0), 0, plan.IdAt(1), 0);
            string json = BasePlanStore.ToJson("b", plan);

            BasePlan loaded = NewPlan();
            // The replace rewrites the spikes' saved x from 1 to 0, putting them on the plate's
            // cell. The load keeps the plate, drops the spikes and drops the wire with them.
            Assert.True(BasePlanStore.LoadFromJson(json.Replace("\"x\": 1", "\"x\": 0"), loaded));
            Assert.Equal(1, loaded.Count);
            Assert.Equal(0, loaded.LinkCount);
            // A load that fails because the name has no save leaves the plan it was given as it
            // was.
            Assert.False(BasePlanStore.LoadInto("missing", loaded));
            Assert.Equal(1, loaded.Count);
        }

        /// <summary>
        /// CanAfford is handed the plan's total including the piece being placed, so with 4
        /// available a total of exactly 4 still passes.
        /// </summary>
        private sealed class Ledger : IBuildResourceLedger
        {
            public Ledger(int available) => Available = available;
            public int Available { get; }
            public bool CanAfford(int totalCost) => totalCost <= Available;
        }
    }
}
