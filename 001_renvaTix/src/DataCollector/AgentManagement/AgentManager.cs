/*
 * Manages the data collector's agents and agent groups. It looks them up in the Agents,
 * AgentGroups and link tables, decides whether a host can take a given agent type, and runs
 * deploy, undeploy, upgrade, health-check and purge operations. The remote work is done by static
 * methods registered at run time through SetDelegates into a shared name-to-MethodInfo map, which
 * the Legacy* wrappers call by name; calling one before its method is registered throws
 * NotImplementedException. Deploy, undeploy, upgrade and health check run through manage, which
 * opens an operation journal, runs a success delegate or, on an exception, a failure delegate,
 * refreshes on success and closes the journal. The Create*Task methods package an operation's name
 * and arguments into a BaseObjectTask.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using renvaTix.Enums;
using renvaTix.DataCollector;
using renvaTix.DataCollector.Configuration;
using renvaTix.DataCollector.AgentManagement.Tables;
using renvaTix.DataCollector.Tasks;
using renvaTix.ErrorHandling;
using renvaTix.Infrastructure.Manifest;
using renvaTix.Tasks;
using Task = renvaTix.Tasks.Task;

namespace renvaTix.DataCollector.AgentManagement
{
    /// <summary>
    /// Owns agent and agent group children, and sets itself as ParentId on the agents and groups
    /// its lookup methods fetch from the factory.
    /// </summary>
    public class AgentManager : InfrastructureDependentObject, IAgentManager
    {
        #region Constructors

        public AgentManager( ObjectFactory owningFactory, Uri uri )
            : base( owningFactory, uri )
        {
        }

        #endregion

        #region Agent Managment methods

        #region Delegates

        /// <summary>
        /// Static, so one map is shared by all instances. It maps an operation name such as
        /// "InstallAgent" to the static method that carries it out; SetDelegates fills it and
        /// invokeMethod and the Legacy* wrappers read it.
        /// </summary>
        private static IDictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>(); 
        
        #region Set Delegates methods
        
        /// <summary>
        /// Registers each static method of type, public or not, whose name starts with prefix and
        /// ends with "Method", under the part of the name between the two. Registering the same
        /// name again replaces the earlier method.
        /// </summary>
        public static void SetDelegates( string prefix, Type type)
        {
            foreach( MethodInfo info in type.GetMethods( BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic ) )
                if( info.Name.StartsWith( prefix ) && info.Name.EndsWith( "Method" ) )
                {
                    // Example with prefix "Legacy": "LegacyInstallAgentMethod" has 24 characters,
                    // so Substring(6, 24 - 6 - 6 = 12) gives "InstallAgent".
                    string name = info.Name.Substring( prefix.Length, info.Name.Length - prefix.Length - "Method".Length );
                    methods[name] = info;
                }
        }


        #endregion

        #region Invoke Methods


        /// <summary>
        /// Invokes the registered method for name with a null target, which works because only
        /// static methods are registered. It returns the boxed result for the wrapper to cast.
        /// </summary>
        private static object invokeMethod( string name, params object[] parameters )
        {
            MethodInfo info;
            // An unregistered name fails here with a clear NotImplementedException instead of a
            // key error.
            if( !methods.TryGetValue( name, out info ) )
                throw new NotImplementedException( string.Format( "The method for {0} has not been defined.", name ) );
            try
            {
                return info.Invoke( null, parameters );
            }
            catch( TargetInvocationException ex )
            {
                throw InnerException.Of( ex );
            }
        }

        #endregion

        #region Legacy Method Invocations

        /// <summary>
        /// Reflection binds arguments by position, so this order must match the registered method's
        /// parameter list. The boxed result is unboxed to AgentOperationSuccessReason, so the
        /// registered method must return that enum or the cast throws.
        /// </summary>
        internal static AgentOperationSuccessReason LegacyInstallAgent(
            AgentType agentType, string serverName, int port
            , string userName, string password, int timeout )
        {
            return (AgentOperationSuccessReason)invokeMethod( "InstallAgent", agentType, serverName, port, userName, password, timeout );
        }

        internal static AgentOperationSuccessReason LegacyUninstallAgent(
            AgentType agentType, string serverName, int port
            , string userName, string password, int timeout )
        {
            return (AgentOperationSuccessReason)invokeMethod( "UninstallAgent", agentType, serverName, port, userName, password, timeout );
        }

        internal static AgentOperationSuccessReason LegacyChangeServiceListenPort(
            AgentType type, string host, int oldPort, int newPort )
        {
            return (AgentOperationSuccessReason)invokeMethod( "ChangeServiceListenPort", type, host, oldPort, newPort );
        }

        internal static AgentOperationSuccessReason LegacyShutdown( AgentType agentType, PlatformType platformType, string serverName, string userName, string password, bool waitForCompletion, int timeout )
        {
            return (AgentOperationSuccessReason)invokeMethod( "Shutdown", agentType, platformType, serverName, userName, password, waitForCompletion, timeout );
        }

        internal static AgentOperationSuccessReason LegacyStart( AgentType agentType, PlatformType platformType, string serverName, string userName, string password, bool waitForCompletion, int timeout )
        {
            return (AgentOperationSuccessReason)invokeMethod( "Start", agentType, platformType, serverName, userName, password, waitForCompletion, timeout );
        }

        /// <summary>
        /// Calls Invoke directly instead of going through invokeMethod, because reflection writes
        /// by-ref results back into the args array and only that array holds the password
        /// afterwards. For example, {userName, null} becomes {userName, password} once the call
        /// returns.
        /// </summary>
        internal static bool LegacyGetLegacyVaultedCredentials( string userName, out string password )
        {
            MethodInfo info;
            if( !methods.TryGetValue( "GetLegacyVaultedCredentials", out info ) )
                throw new NotImplementedException( "The method for GetLegacyVaultedCredentials has not been defined." );
            object[] args;
            bool returnValue = (bool)info.Invoke( null, args = new object[] { userName, null } );
            password = (string)args[1];
            return returnValue;
        }

        /// <summary>
        /// Whatever SetThrottleValues returns is discarded.
        /// </summary>
        internal static void LegacySetThrottleValues(
            AgentType agentType, string serverName, PlatformType platformType, string userName, string password, WeeklyThrottleSchedule throttleSchedule )
        {
            invokeMethod( "SetThrottleValues", agentType, serverName, platformType, userName, password, throttleSchedule );
        }

        internal static AgentOperationSuccessReason LegacyCtrlPause( AgentType type, string agent )
        {
            return (AgentOperationSuccessReason)invokeMethod( "CtrlPause", type, agent );
        }

        internal static AgentOperationSuccessReason LegacyPurgeAgent( AgentType type, string agent )
        {
            return (AgentOperationSuccessReason)invokeMethod( "PurgeAgent", type, agent );
        }

        internal static AgentOperationSuccessReason LegacyCtrlResume( AgentType type, string agent )
        {
            return (AgentOperationSuccessReason)invokeMethod( "CtrlResume", type, agent );
        }

        internal static AgentOperationSuccessReason LegacyChangeServiceCredentials( AgentType type, string agent, string name, string password )
        {
            return (AgentOperationSuccessReason)invokeMethod( "ChangeServiceCredentials", type, agent, name, password );
        }
        
        internal static AgentOperationSuccessReason LegacyUpgradeAgent( AgentType type, string agent, int port, string userName, string password, int timeout )
        {
            return (AgentOperationSuccessReason)invokeMethod( "UpgradeAgent", type, agent, port, userName, password, timeout );
        }

        /// <summary>
        /// The ref guid travels in args[1] and is read back after Invoke, so whatever the
        /// registered method assigns to it reaches the caller.
        /// </summary>
        internal static AgentOperationSuccessReason LegacyPerformHealthCheck( AgentType type, ref Guid guid, PlatformType platform, string agent )
        {
            MethodInfo info;
            if( !methods.TryGetValue( "PerformHealthCheck", out info ) )
                throw new NotImplementedException( "The method for PerformHealthCheck has not been defined." );
            object[] args = new object[] { type, guid, platform, agent };
            AgentOperationSuccessReason returnValue = (AgentOperationSuccessReason)info.Invoke( null, args );
            guid = (Guid)args[1];
            return returnValue;
        }

        /// <summary>
        /// Uses the same write-back pattern as the credentials call, with the schedule read from
        /// args[2] after Invoke.
        /// </summary>
        internal static void LegacyGetThrottleValues( string host, int port, out WeeklyThrottleSchedule schedule )
        {
            MethodInfo info;
            if( !methods.TryGetValue( "GetThrottleValues", out info ) )
                throw new NotImplementedException( "The method for GetThrottleValues has not been defined." );
            object[] args;
            info.Invoke( null, args = new object[] { host, port, null } );
            schedule = (WeeklyThrottleSchedule)args[2];
        }

        #endregion

        #endregion

        #region Agent Management

        /// <summary>
        /// Each helper returns at once when typeToCollect is not a type it handles. One change is
        /// broadcast for this manager after both have run.
        /// </summary>
        protected override void CollectChildrenOfType( Type typeToCollect )
        {
            checkCollectAgents( typeToCollect );
            checkCollectAgentGroups( typeToCollect );
            BroadcastChange();
        }

        /// <summary>
        /// For agent group types, inserts an AgentGroups row from the Name and Description
        /// properties, each "" when absent, and builds the child's Uri from the returned id. All
        /// other types go to the base implementation.
        /// </summary>
        protected override Uri GetIdForNewChildOfType( Type type, BaseProperty[] props )
        {
            BasePropertyCollector collector = BasePropertyCollector.Empty.Add( props );
            if( typeof( IAgentGroup ).IsAssignableFrom( type ) )
                using( AgentGroups groups = new AgentGroups() )
                {
                    int id = groups.Create( collector.GetValue<string>( "Name", "" ), collector.GetValue<string>( "Description", "" ) );
                    return new Uri( typeof( AgentGroup), id );
                }
            return base.GetIdForNewChildOfType( type, props );
        }

        /// <summary>
        /// Validates the parsed AgentData before querying. It returns null when that ID has no
        /// Agents row; otherwise it returns the factory's object for the Uri, parented to this
        /// manager.
        /// </summary>
        public IAgent GetAgent( Uri agentUri )
        {
            Reflection.Assert.NonNull( "agentUri", agentUri );
            AgentData data = new AgentData( agentUri );
            data.CheckValid();
            using( Agents table = new Agents() )
            {
                    
                table.Criteria = string.Format( "{0} = {1}", Agents.ColumnNames.agents_id, data.ID );
                table.Query();
                if( table.RecordCount == 0 )
                    return null;
            }
            Agent agent = Factory.GetObject( agentUri ) as Agent;
            agent.ParentId = Id;
            return agent;
        }

        /// <summary>
        /// Takes the first Agents row with this type and machine name and builds the agent's Uri
        /// from its id, host and type. ConvertAgentTypeToActualType chooses the Uri's class, so a
        /// ReplAgent row yields a ReplicationAgent.
        /// </summary>
        public IAgent GetAgent( AgentType agentType, string hostForAgent )
        {
            Reflection.Assert.NonEmpty( "hostForAgent", hostForAgent );
            int id;
            using( Agents table = new Agents() )
            {
                table.Top = 1;
                // Single quotes are doubled to fit the N'...' literal, so host ab'c becomes
                // N'ab''c'.
                table.Criteria = string.Format( "{0} = {1} and {2} = N'{3}'", Agents.ColumnNames.type, (int)agentType, Agents.ColumnNames.agents_machine, hostForAgent.Replace( "'", "''" ) );
                table.Query();
                if( table.RecordCount == 0 )
                    return null;
                id = table.agents_id;
            }
            AgentData agentData = new AgentData( id, hostForAgent, (int)agentType );
            Agent agent = Factory.GetObject( new Uri( ConvertAgentTypeToActualType( agentType ), agentData.UriInstanceData ) ) as Agent;
            agent.ParentId = Id;
            return agent;
        }


        /// <summary>
        /// An agent counts as deployed only when its row exists and it is not marked purged; a
        /// missing row and a purged agent both give false.
        /// </summary>
        public bool IsAgentDeployed( Uri agentUri )
        {
            Agent agent = GetAgent( agentUri ) as Agent;
            if( agent == null )
                return false;
            if( agent.IsPurged )
                return false;
            return true;
        }

        /// <summary>
        /// Checks only that a row exists for this type and host; unlike IsAgentDeployed, it does
        /// not look at IsPurged.
        /// </summary>
        public bool IsAgentDeployedToHost( AgentType agentType, string targetHost )
        {
            IAgent agent = GetAgent( agentType, targetHost );
            return (agent != null);
        }

        /// <summary>
        /// Returns true only for Acceptable. Every refusal reason gives false, including the plain
        /// NotAcceptable returned for SqlCE and Embedded.
        /// </summary>
        public bool CanHostAcceptAgent( AgentType agentType, string targetHost )
        {
            return canAccept( agentType, targetHost ) == AgentAcceptability.Acceptable;
        }

        /// <summary>
        /// The method name and argument array match DeployAgent's name and parameter order. The two
        /// assertions repeat DeployAgent's first checks, so bad input is rejected when the task is
        /// created.
        /// </summary>
        public Task CreateDeployAgentTask( string userName, string password, int port, AgentType agentType, string hostForAgent, bool vaultCredentials )
        {
            Reflection.Assert.NonEmpty( "userName", userName );
            Reflection.Assert.NonNull( "hostForAgent", hostForAgent );
            return new BaseObjectTask( Id, "DeployAgent"
                , new object[] { userName, password, port, agentType, hostForAgent, vaultCredentials }
                , string.Format( "Deploying a {0} to host {1}.", AgentTypeToString( agentType ), hostForAgent ), Id );
        }

        public void DeployAgent(string userName, string password, int port, AgentType agentType, string hostForAgent, bool vaultCredentials)
        {
            Reflection.Assert.NonEmpty( "userName", userName );
            Reflection.Assert.NonNull( "hostForAgent", hostForAgent );
            // A credential can only be vaulted with a password, so this combination is rejected
            // before any journal is opened.
            if( password == null && vaultCredentials )
                throw new ArgumentException( "Credentials may not be vaulted when no password has been specified" );
            manage( ManagementOperationSpec.ForDeploy(),
                delegate( ManagementOperationSpec spec )
                {
                    spec.Journal.WriteParameterizedInfo( spec.Op, AgentManagementOperationItems.DeployStarted,
                        Builder<string>.NewBuilder
                            .Append( AgentTypeToString( agentType ) )
                            .Append( hostForAgent )
                            .Append( port )
                            .Append( userName ),
                        Builder<string>.NewBuilder
                            .Append( AgentTypeToString( agentType ) )
                            .Append( hostForAgent )
                    );
                    // Only the platform and undeployability refusals stop the deploy here; any
                    // other result lets it continue.
                    AgentAcceptability acceptability = canAccept( agentType, hostForAgent );
                    if( acceptability == AgentAcceptability.NotAcceptableDueToPlatformIncompatibility )
                        throw new InvalidPlatformForAgentException( hostForAgent, agentType, AgentOperation.Deployment );

                    if( acceptability == AgentAcceptability.NotAcceptableDueToUndeployability )
                        throw new AgentIsProxiedException( hostForAgent, agentType, AgentOperation.Deployment );

                    // password is replaced by what ConfigureCredentials returns, and the install
                    // below uses the replaced value.
                    password = AgentManagementUtil.ConfigureCredentials( Factory, 
                        spec.Journal, userName, password, userName, 
                        agentType, hostForAgent, port, 
                        vaultCredentials );
                    // An agent that is already installed is journaled as a warning, and the deploy
                    // still counts as succeeded.
                    if( LegacyInstallAgent( agentType, hostForAgent, port, userName, password, TimeToWaitIfAnotherManagementOperationIsInProgress )
                        == AgentOperationSuccessReason.AgentAlreadyInstalled )
                        spec.Journal.WriteWarning( AgentManagementOperationItems.AlreadyInstalled,
                            Builder<string>.NewBuilder.Append( AgentTypeToString( agentType ) ).Append( hostForAgent ) );
                    spec.Journal.WriteInfoAndClose( AgentManagementOperationItems.DeploySucceeded,
                        Builder<string>.NewBuilder.Append( AgentTypeToString( agentType ) ).Append( hostForAgent ) );

                    // Looks the agent up again by type and host to get the Id announced to
                    // listeners.
                    BroadcastAdd( GetAgent( agentType, hostForAgent ).Id );

                    return true;
                },
                delegate( ManagementOperationSpec spec, Exception e )
                {
                    // The failure path writes an error carrying the type, host and exception
                    // details, then closes the journal.
                    closeJournalOnFailure( AgentManagementOperationItems.DeployFailed, spec.Journal, e, agentType, hostForAgent );
                });
        }

        /// <summary>
        /// GetAgent's result is used directly for the description, so agentUri must name an
        /// existing agent row.
        /// </summary>
        public Task CreateUndeployAgentTask( Uri agentUri, string alternateUserName, string alternatePassword )
        {
            Agent agent = GetAgent( agentUri ) as Agent;
            return new BaseObjectTask( Id, "UndeployAgent"
                , new object[] { agentUri, alternateUserName, alternatePassword }
                , string.Format( "Uninstalling the {1} on {0}.", agent.HostForAgent, agent.TypeDisplayName ), Id );
        }

        public void UndeployAgent( Uri agentUri, string alternateUserName, string alternatePassword )
        {
            Agent agent = GetAgent( agentUri ) as Agent;
            manage( ManagementOperationSpec.ForUndeploy(),
                delegate( ManagementOperationSpec spec )
                {
                    spec.Journal.WriteParameterizedInfo( spec.Op, AgentManagementOperationItems.UndeployStarted,
                        agent.TypeHostPortParameters().Append( agent.UserName ),
                        agent.TypeHostParameters() );
                    if( canAccept( agent.AgentType, agent.HostForAgent ) == AgentAcceptability.NotAcceptableDueToPlatformIncompatibility )
                        throw new InvalidPlatformForAgentException( agent.HostForAgent, agent.AgentType, AgentOperation.Undeployment );

                    // Credentials fall back one field at a time. The user is alternateUserName or
                    // else the agent's stored user, and the password is alternatePassword or else
                    // the password vaulted for the chosen user. Example: alternateUserName "svc"
                    // with a null alternatePassword uses "svc" and the password vaulted for "svc".
                    if( LegacyUninstallAgent( agent.AgentType, agent.HostForAgent, agent.ListenPort, alternateUserName ?? agent.UserName, alternatePassword ?? AgentManagementUtil.GetVaultedPasswordFor( Factory, alternateUserName ?? agent.UserName, null ), TimeToWaitIfAnotherManagementOperationIsInProgress ) == AgentOperationSuccessReason.AgentAlreadyUninstalled )
                        spec.Journal.WriteWarning( AgentManagementOperationItems.AlreadyUninstalled,
                            Builder<string>.NewBuilder.Append( AgentTypeToString( agent.AgentType ) ).Append( agent.HostForAgent ) );
                    // The deletion is broadcast and success is journaled before the purge runs,
                    // and a purge error is only traced. A completed uninstall therefore still
                    // reports success.
                    agent.BroadcastDelete();
                    spec.Journal.WriteInfoAndClose( AgentManagementOperationItems.UndeploySucceeded, agent.TypeHostParameters() );
                    try
                    {
                        PurgeAgent( agent.Id );
                    }
                    catch( Exception ex )
                    {
                        System.Diagnostics.Trace.WriteLine( ex );
                    }
                    return true;
                },
                delegate( ManagementOperationSpec spec, Exception e )
                {
                    // On failure, the error entry carries the type, host and exception details,
                    // and the journal is closed.
                    spec.Journal.WriteErrorAndClose( AgentManagementOperationItems.UndeployFailed, agent.TypeHostParameters().Append( AgentManagementUtil.GetExceptionDetails( e ) ) );
                });
        }

        public Task CreateUpgradeAgentTask( Uri agentUri )
        {
            Agent agent = GetAgent( agentUri ) as Agent;
            return new BaseObjectTask( Id, "UpgradeAgent"
                , new object[] { agentUri }
                , string.Format( "Upgrading the {1} on {0}.", agent.HostForAgent, agent.TypeDisplayName ), Id );
        }

        /// <summary>
        /// Upgrades the agent in place with its stored user and that user's vaulted password;
        /// unlike undeploy, the vault lookup is given the journal. After success it waits one
        /// second, refreshes this manager and the agent, and then broadcasts the agent's change.
        /// </summary>
        public void UpgradeAgent( Uri agentUri )
        {
            Agent agent = GetAgent( agentUri ) as Agent;
            manage( ManagementOperationSpec.ForUpgrade(),
                delegate( ManagementOperationSpec spec )
                {
                    // The journal entry uses the literal "AgentManagement.Upgrade" where deploy
                    // and undeploy pass spec.Op.
                    spec.Journal.WriteParameterizedInfo( "AgentManagement.Upgrade", AgentManagementOperationItems.UpgradeStarted,
                        agent.TypeHostPortParameters().Append( agent.UserName ),
                        agent.TypeHostParameters() );
                    if( canAccept( agent.AgentType, agent.HostForAgent ) == AgentAcceptability.NotAcceptableDueToPlatformIncompatibility )
                        throw new InvalidPlatformForAgentException( agent.HostForAgent, agent.AgentType, AgentOperation.Upgrade );

                    // The returned success reason is not inspected, so only an exception reaches
                    // the failure handler.
                    LegacyUpgradeAgent( agent.AgentType, agent.HostForAgent, agent.ListenPort, agent.UserName, AgentManagementUtil.GetVaultedPasswordFor( Factory, agent.UserName, spec.Journal ), TimeToWaitIfAnotherManagementOperationIsInProgress );
                    spec.Journal.WriteInfoAndClose( AgentManagementOperationItems.UpgradeSucceeded, agent.TypeHostParameters() );
                    Thread.Sleep( 1000 );
                    RefreshObjects( this, agent );
                    BroadcastChange( agent.Id );
                    return true;
                },
                delegate( ManagementOperationSpec spec, Exception e )
                {
                    spec.Journal.WriteErrorAndClose( AgentManagementOperationItems.UpgradeFailed, agent.TypeHostParameters().Append( AgentManagementUtil.GetExceptionDetails( e ) ) );
                });
        }

        /// <summary>
        /// Each Uri runs its own journaled operation. Inside an executing task a failure is traced
        /// and the loop moves on; outside one, the first failure's exception propagates and the
        /// remaining agents are not checked.
        /// </summary>
        public void CheckAgentHealth( Uri[] urisOfAgentsToCheck )
        {
            foreach( Uri uri in urisOfAgentsToCheck )
                CheckAgentHealth( uri );
        }

        public Task CreateCheckAgentHealthTask( Uri uriOfAgentToCheck )
        {
            Agent agentToCheck = GetAgent( uriOfAgentToCheck ) as Agent;
            return new BaseObjectTask( Id, "CheckAgentHealth"
                , new object[] { uriOfAgentToCheck }
                , string.Format( "Checking the health of the {1} on {0}.", agentToCheck.HostForAgent, agentToCheck.TypeDisplayName ), Id );
        }


        public void CheckAgentHealth( Uri uriOfAgentToCheck )
        {
            Agent agentToCheck = GetAgent( uriOfAgentToCheck ) as Agent;
            manage( ManagementOperationSpec.ForCheckHealth(),
                delegate( ManagementOperationSpec spec )
                {
                    // Copies ServiceGuid through its string form into a local that the health
                    // check can update by ref. The updated value is not stored on the agent.
                    Guid guid = new Guid( agentToCheck.ServiceGuid.ToString() );
                    spec.Journal.WriteParameterizedInfo( "AgentManagement.CheckHealth", AgentManagementOperationItems.CheckHealthStarted,
                        agentToCheck.TypeHostPortParameters().Append( agentToCheck.UserName ),
                        agentToCheck.TypeHostParameters() );
                    LegacyPerformHealthCheck( agentToCheck.AgentType, ref guid, agentToCheck.Platform, agentToCheck.HostForAgent );
                    spec.Journal.WriteInfoAndClose( AgentManagementOperationItems.CheckHealthSucceeded, agentToCheck.TypeHostParameters() );
                    // The change is broadcast under the Uri the caller passed, not under the
                    // agent's Id.
                    BroadcastChange( uriOfAgentToCheck );
                    return true;

                },
                delegate( ManagementOperationSpec spec, Exception e )
                {
                    spec.Journal.WriteErrorAndClose( AgentManagementOperationItems.CheckHealthFailed, agentToCheck.TypeHostParameters().Append( AgentManagementUtil.GetExceptionDetails( e ) ) );
                });
        }
        
        public Task CreatePurgeAgentTask(Uri agentUri)
        {
            Agent agent = GetAgent(agentUri) as Agent;
            return new BaseObjectTask( Id, "PurgeAgent"
                , new object[] { agentUri }
                , string.Format( "Purging any record of a {1} on {0}.", agent.HostForAgent, agent.TypeDisplayName ), Id );
        }

        /// <summary>
        /// Handles three cases. With no agent row, only this manager is refreshed. A live agent
        /// gets DeleteResource. An agent already marked purged triggers a refresh of this manager,
        /// the Uri and the agent's group.
        /// </summary>
        public void PurgeAgent(Uri agentUri)
        {
            Agent agent = GetAgent(agentUri) as Agent;
            if( agent == null )
                Refresh();
            else if( !agent.IsPurged )
                agent.DeleteResource();
            else
                RefreshObjects( this, agentUri, agent.Group );
        }
        #endregion

        #region Agent Group/Distributor Management

        public bool DoesGroupExist(string groupName)
        {
            Reflection.Assert.NonEmpty( "groupName", groupName );
            return GetGroup(groupName) != null;
        }

        /// <summary>
        /// Works as create-or-update. An existing group with this name keeps its id and only has
        /// the new description committed. Otherwise a new child is requested with Name and
        /// Description properties, the names GetIdForNewChildOfType reads, and the manager is
        /// refreshed.
        /// </summary>
        public IAgentGroup CreateGroup(string groupName, string description)
        {
            Reflection.Assert.NonEmpty( "groupName", groupName );
            AgentGroup group = GetGroup(groupName) as AgentGroup;
            if( group != null )
            {
                group.Description = description;
                group.Commit();
                return group;
            }
            group = NewChildObjectOfType( typeof( IAgentGroup ),
                BasePropertyCollector.Empty.Add( "Name", groupName )
                    .Add( "Description", description ) ) as AgentGroup;
            Refresh();
            return group;
        }

        /// <summary>
        /// Looks up the first row whose name matches exactly, doubling quotes as the agent lookup
        /// does. Returns null when no row matches.
        /// </summary>
        public IAgentGroup GetGroup(string groupName)
        {
            Reflection.Assert.NonEmpty( "groupName", groupName );
            int id;
            using( AgentGroups groups = new AgentGroups() )
            {
                groups.Top = 1;
                groups.Criteria = string.Format( "{0} = N'{1}'", AgentGroups.ColumnNames.AgentGroupName, groupName.Replace( "'", "''" ) );
                groups.Query();
                if( groups.RecordCount == 0 )
                    return null;
                id = groups.ID;
            }
            AgentGroup group = Factory.GetObject( new Uri( typeof( AgentGroup), id ) ) as AgentGroup;
            group.ParentId = Id;
            return group;
        }

        public IAgentGroup GetGroup(Uri groupUri)
        {
            Reflection.Assert.NonNull( "groupUri", groupUri );
            int id;
            // Accepts only Uris whose type name starts with this class's namespace and whose
            // instance data parses as an int. For example, "7" passes and "7a" throws
            // ArgumentException; the parse also keeps the criteria below numeric.
            if( !groupUri.TypeName.StartsWith( this.GetType().Namespace ) || !int.TryParse( groupUri.InstanceData, out id ) )
                throw new ArgumentException( "groupUri is not a properly formated AgentGroup URI" );
            using( AgentGroups groups = new AgentGroups() )
            {
                groups.Criteria = string.Format( "{0} = {1}", "AgentGroupID", groupUri.InstanceData );
                groups.Query();
                if( groups.RecordCount == 0 )
                    return null;
            }
            AgentGroup group = Factory.GetObject( groupUri ) as AgentGroup;
            group.ParentId = Id;
            return group;
        }

        /// <summary>
        /// Builds one agent for each record the link table reports as groupless. Each Uri's class
        /// comes from ConvertAgentTypeToActualType.
        /// </summary>
        public ICollection<IAgent> GetGrouplessAgents()
        {
            ICollection<IAgent> list = new List<IAgent>();
            using( LinkAgentGroupsAgents linkTable = new LinkAgentGroupsAgents() )
                foreach( AgentData data in linkTable.GetGrouplessAgents() )
                {
                    Agent agent = Factory.GetObject( new Uri( ConvertAgentTypeToActualType(data.Type), data.UriInstanceData ) ) as Agent;
                    agent.ParentId = Id;
                    list.Add( agent );
                }
            return list;
        }

        #endregion

        #region Implementation

        /// <summary>
        /// Runs one journaled management operation. The journal is fetched for spec.Op and attached
        /// to spec before the handler runs, so both delegates can write to it. A handler that
        /// returns false ends the operation without CollectProperties or Refresh; true is returned
        /// only after a successful handler and refresh.
        /// </summary>
        private bool manage( ManagementOperationSpec spec, ManagementOperationHandler managementOperationHandler, ManagementOperationFailureHandler failureHandler )
        {
            OperationJournal journal = GetJournal( spec.Op );
            spec.Journal = journal;
            try
            {
                if( !managementOperationHandler( spec ) )
                    return false;
                CollectProperties();
                Refresh();
                return true;
            }
            catch( Exception e )
            {
                // Anything the failure handler itself throws is traced and dropped, so the
                // original exception is the one that is handled below.
                try
                {
                    failureHandler( spec, e );
                }
                catch( Exception e2 )
                {
                    System.Diagnostics.Trace.WriteLine( e2 );
                }
                // Outside an executing task the original exception is rethrown with its stack
                // intact. Inside one it is traced and manage returns false, so the exception does
                // not leave this method.
                if( !Dispatcher.IsWithinExecutingTask )
                    throw;
                System.Diagnostics.Trace.WriteLine( e );
                return false;
            }
            finally
            {
                // Runs on every path, including after handlers that already closed the journal
                // with WriteInfoAndClose or WriteErrorAndClose.
                journal.Close();
            }
        }

        /// <summary>
        /// Deploy's failure path. It writes an error entry with the type, host and exception
        /// details, then closes the journal with a description built from the item's own format
        /// string.
        /// </summary>
        private static void closeJournalOnFailure(string opitemUId, OperationJournal journal, Exception e, AgentType agentType, string hostForAgent)
        {
            string stringFormat = OperationJournal.GetItemDescriptionFormat( opitemUId );
            Builder<string> builder = Builder<string>.NewBuilder
                .Append( AgentTypeToString( agentType ) )
                .Append( hostForAgent );
            journal.WriteError( opitemUId,
                builder.Append( AgentManagementUtil.GetExceptionDetails( e ) ) );
            journal.Close( OperationJournal.FormatDescription( stringFormat, builder.Append( "" ) ), new object[0] );
        }

        /// <summary>
        /// Result of canAccept. DeployAgent tells the two reasoned refusals apart, while
        /// CanHostAcceptAgent turns everything except Acceptable into false.
        /// </summary>
        private enum AgentAcceptability
        {
            NotAcceptable,
            NotAcceptableDueToPlatformIncompatibility,
            NotAcceptableDueToUndeployability,
            Acceptable
        }

        /// <summary>
        /// The legacy agent types accept only WindowsServer2003 and WindowsServer2008. ReplAgent
        /// first requires IsReplAgentDeployable and also accepts the two x64 variants.
        /// </summary>
        private AgentAcceptability canAccept( AgentType agentType, string targetHost )
        {
            switch( agentType )
            {
                case AgentType.LegacyDataCollector:
                case AgentType.LegacyServerAgent:
                case AgentType.LegacySqlMon:
                    {
                    MachineConfigObject machine = Factory.GetObject( new Uri( typeof( MachineConfigObject ), targetHost ) ) as MachineConfigObject;
                    PlatformType platform = machine.PlatformId;
                    // The machine configuration's PlatformId wins; the machine object's platform
                    // is used only when that is None. Example: with config None and machine
                    // WindowsServer2008x64, a LegacySqlMon is refused for platform, while a
                    // deployable ReplAgent there is Acceptable.
                    if( platform == PlatformType.None )
                    {
                        MachineObject machineObject = Factory.GetObject( new Uri( typeof( MachineObject ), targetHost ) ) as MachineObject;
                        platform = machineObject.PlatformType;
                    }
                    switch( platform )
                    {
                        case PlatformType.WindowsServer2003:
                        case PlatformType.WindowsServer2008:
                            return AgentAcceptability.Acceptable;
                        default:
                            return AgentAcceptability.NotAcceptableDueToPlatformIncompatibility;
                    }
                    }
                case AgentType.ReplAgent:
                    {
                        MachineConfigObject machine = Factory.GetObject( new Uri( typeof( MachineConfigObject ), targetHost ) ) as MachineConfigObject;
                        // Deployability is checked before the platform, so a host that fails both
                        // reports NotAcceptableDueToUndeployability.
                        if( !machine.IsReplAgentDeployable )
                            return AgentAcceptability.NotAcceptableDueToUndeployability;
                        PlatformType platform = machine.PlatformId;
                        if( platform == PlatformType.None )
                        {
                            MachineObject lMachine = Factory.GetObject( new Uri( typeof( MachineObject ), targetHost ) ) as MachineObject;
                            platform = lMachine.PlatformType;
                        }
                        switch( platform )
                        {
                            case PlatformType.WindowsServer2003:
                            case PlatformType.WindowsServer2008:
                            case PlatformType.WindowsServer2003x64:
                            case PlatformType.WindowsServer2008x64:
                                return AgentAcceptability.Acceptable;
                            default:
                                return AgentAcceptability.NotAcceptableDueToPlatformIncompatibility;
                        }
                    }
                case AgentType.SqlCE:
                case AgentType.Embedded:
                    return AgentAcceptability.NotAcceptable;
                // Unknown, and any type not listed above, is Acceptable without the host being
                // looked at.
                case AgentType.Unknown:
                default:
                    return AgentAcceptability.Acceptable;
            }
        }

        /// <summary>
        /// Runs only when typeToCollect is Agent or a type Agent derives from or implements. It
        /// walks the Agents rows and adds agents of typeToCollect as owned children.
        /// </summary>
        private void checkCollectAgents(Type typeToCollect)
        {
            if( !typeToCollect.IsAssignableFrom( typeof( Agent ) ) )
                return;
            using( Agents agentsObj = new Agents() )
            {
                // Only the machine and type are selected, because GetAgent(type, host) reads the
                // id itself.
                agentsObj.SelectFields = Agents.ColumnNames.agents_machine + "," + Agents.ColumnNames.type;
                agentsObj.Query();
                while( !agentsObj.IsEoF() )
                {
                    Agent agent = GetAgent( (AgentType)agentsObj.type, agentsObj.agents_machine ) as Agent;
                    if( typeToCollect.IsAssignableFrom( agent.GetType() ) )
                        AddOwnedChildOfType( typeToCollect, agent );
                    else
                        return;
                    agentsObj.MoveNext();
                }
            }
        }

        /// <summary>
        /// Runs only when typeToCollect is IAgentGroup itself or a type IAgentGroup converts to,
        /// such as object. Each AgentGroups row is added as an owned child through GetGroup(Uri),
        /// which checks again that the row exists.
        /// </summary>
        private void checkCollectAgentGroups(Type typeToCollect)
        {
            if( !typeToCollect.IsAssignableFrom( typeof( IAgentGroup ) ) )
                return;
            using( AgentGroups agentGroups = new AgentGroups() )
            {
                agentGroups.Query();
                while( !agentGroups.IsEoF() )
                {
                    AgentGroup group = GetGroup( new Uri( typeof( AgentGroup), agentGroups.ID ) ) as AgentGroup;
                    AddOwnedChild( group );
                    agentGroups.MoveNext();
                }
            }
        }

        #endregion

        #endregion

        #region Public Static Fields

        /// <summary>
        /// Uri of the only persistent AgentManager object
        /// </summary>
        public static readonly Uri WellKnownUri = new Uri( typeof( AgentManager ), "Agents" );

        #endregion

        #region Private Fields

        /// <summary>
        /// Passed as the timeout argument to the install, uninstall and upgrade calls. It is static
        /// and not readonly, so one value is shared by all instances.
        /// </summary>
        private static int TimeToWaitIfAnotherManagementOperationIsInProgress = 30000;

        #endregion

        /// <summary>
        /// Chooses the class for an agent's Uri: ServerAgent for LegacyServerAgent,
        /// ReplicationAgent for ReplAgent, and the base Agent for every other type.
        /// </summary>
        internal static Type ConvertAgentTypeToActualType( AgentType agentType )
        {
            switch( agentType )
            {
                case AgentType.LegacyServerAgent:
                    return typeof( ServerAgent );
                case AgentType.ReplAgent:
                    return typeof( ReplicationAgent );
                default:
                    return typeof( Agent );
            }
        }
    }
}
